using System.Diagnostics;
using Xunit;

namespace POS.Tests;

// Job 28: Actualizador espera al POS, respalda, copia (conserva appsettings.json), migra y arranca el POS;
// si la migracion falla restaura el respaldo (2); sin argumentos suficientes sale con 1.
public class ActualizadorTests(PosServidor pos) : IClassFixture<PosServidor>
{
    static string Exe => Path.Combine(Entorno.Salida("Actualizador"), "Actualizador");

    int Actualizar(string staging, Dictionary<string, string> env)
    {
        var psi = new ProcessStartInfo(Exe) { UseShellExecute = false };
        foreach (var a in new[] { staging, pos.Carpeta, pos.Exe, "-1" }) psi.ArgumentList.Add(a);
        foreach (var kv in env) psi.Environment[kv.Key] = kv.Value;
        using var p = Process.Start(psi)!;
        Assert.True(p.WaitForExit(120_000));
        return p.ExitCode;
    }

    string Staging(string contenido)
    {
        var st = Entorno.Temporal("staging");
        File.WriteAllText(Path.Combine(st, "leeme.txt"), contenido);
        File.WriteAllText(Path.Combine(st, "appsettings.json"), "{}");
        return st;
    }

    [Fact]
    public async Task Aplica_migra_y_arranca_o_revierte()
    {
        Assert.Equal(1, Entorno.Correr(Exe, "a b c").codigo);

        await pos.Detener();
        var leeme = Path.Combine(pos.Carpeta, "leeme.txt");
        File.WriteAllText(leeme, "v1");
        var appsettings = File.ReadAllText(Path.Combine(pos.Carpeta, "appsettings.json"));

        Assert.Equal(0, Actualizar(Staging("v2"), pos.Entorno_()));
        Assert.Equal("v2", File.ReadAllText(leeme));
        Assert.Equal(appsettings, File.ReadAllText(Path.Combine(pos.Carpeta, "appsettings.json")));
        var respaldo = Directory.GetDirectories(Path.Combine(pos.Carpeta, "_update"), "backup-*").Single();
        Assert.Equal("v1", File.ReadAllText(Path.Combine(respaldo, "leeme.txt")));
        // El POS nuevo quedo arrancado.
        var salud = "";
        for (var i = 0; i < 100 && !salud.Contains("\"dbOk\":true"); i++)
        {
            try { salud = await pos.Anonimo.GetStringAsync("/api/health"); } catch { await Task.Delay(200); }
        }
        Assert.Contains("\"dbOk\":true", salud);
        pos.MatarSueltos();

        // Migracion que no conecta: --migrate sale con 13, se restaura el respaldo y sale con 2.
        var env = pos.Entorno_();
        env["ConnectionStrings__Maria"] = "Server=127.0.0.1;Port=1;Database=x;User ID=x;Password=x;ConnectionTimeout=2";
        Assert.Equal(2, Actualizar(Staging("v3"), env));
        Assert.Equal("v2", File.ReadAllText(leeme));
        pos.MatarSueltos();
    }
}
