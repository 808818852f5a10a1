using System.Net.WebSockets;
using Xunit;

namespace POS.Tests;

/// <summary>POS con la báscula habilitada en el pty del sustituto (que manda tramas sin pedírselas).</summary>
sealed class PosBascula(string puerto) : PosServidor
{
    protected override IDictionary<string, string> Ajustes() => new Dictionary<string, string>
    {
        ["Bascula__Habilitada"] = "true",
        ["Bascula__Puerto"] = puerto,
        ["Bascula__ReintentoSegundos"] = "1",
    };
}

public class BasculaPosTests
{
    [Fact]
    public async Task Api_y_websocket_de_la_bascula_dan_el_peso()
    {
        var dir = Entorno.Temporal("bascula-pos");
        string tty = Path.Combine(dir, "ttyBASCULA"), peso = Path.Combine(dir, "peso.txt");
        File.WriteAllText(peso, "1.25");
        using var bas = new Sustituto("python3", $"stubs/bascula/bascula.py {tty} --peso {peso} --continuo 200", tty);
        var pos = new PosBascula(tty);
        await pos.InitializeAsync();
        try
        {
            var (cod, j) = await pos.Anonimo.Get("/api/bascula");
            Assert.Equal(401, cod);
            for (var i = 0; ; i++)
            {
                (cod, j) = await pos.Http.Get("/api/bascula");
                if (j.GetProperty("peso").GetDecimal() == 1.25m || i == 100) break;
                await Task.Delay(100);
            }
            Assert.Equal("conectada", j.GetProperty("estado").GetString());
            Assert.Equal(1.25m, j.GetProperty("peso").GetDecimal());
            Assert.True(j.GetProperty("estable").GetBoolean());

            using var ws = new ClientWebSocket();
            await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{pos.Puerto}/ws/bascula"), CancellationToken.None);
            File.WriteAllText(peso, "2.5 US");
            j = await AgenteTests.Esperar(ws, j => j.GetProperty("peso").GetDecimal() == 2.5m);
            Assert.False(j.GetProperty("estable").GetBoolean());
            Assert.Equal("conectada", j.GetProperty("estado").GetString());
        }
        finally
        {
            await pos.DisposeAsync();
            try { Directory.Delete(dir, true); } catch { }
        }
    }
}
