using Xunit;

namespace POS.Tests;

// Job 1: el servidor arranca, aplica upgrade.sql y responde /api/health y la pagina de reserva.
public class SaludTests(PosServidor pos) : IClassFixture<PosServidor>
{
    [Fact]
    public async Task Health_y_pagina_de_reserva()
    {
        var (cod, j) = await pos.Anonimo.Get("/api/health");
        Assert.Equal(200, cod);
        Assert.True(j.GetProperty("ok").GetBoolean());
        Assert.True(j.GetProperty("dbOk").GetBoolean());
        Assert.True(j.TryGetProperty("time", out _));
        var html = await pos.Anonimo.GetStringAsync("/caja");
        Assert.Contains("Frontend no encontrado", html);
    }
}
