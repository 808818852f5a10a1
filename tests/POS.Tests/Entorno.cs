using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace POS.Tests;

/// <summary>Rutas de los programas compilados y utilidades para correrlos como procesos.</summary>
public static class Entorno
{
    public static readonly string Raiz = BuscarRaiz();
    public static string Config => AppContext.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";
    public static string RootPass => Environment.GetEnvironmentVariable("POS_TEST_ROOT_PASS") ?? "raiz";

    public static string Salida(string parte) => Path.Combine(Raiz, parte, "bin", Config, "net10.0");
    public static string PosDir => Salida("POS.Api");

    static string BuscarRaiz()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (d != null && !File.Exists(Path.Combine(d.FullName, "POS.sln"))) d = d.Parent;
        return d?.FullName ?? throw new InvalidOperationException("No encuentro POS.sln");
    }

    public static int PuertoLibre()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    public static string Temporal(string prefijo)
    {
        var d = Path.Combine(Path.GetTempPath(), prefijo + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(d);
        return d;
    }

    public static void CopiarCarpeta(string origen, string destino)
    {
        foreach (var f in Directory.GetFiles(origen, "*", SearchOption.AllDirectories))
        {
            var dst = Path.Combine(destino, Path.GetRelativePath(origen, f));
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            File.Copy(f, dst, true);
        }
    }

    /// <summary>Termina los programas que corren desde una carpeta de la prueba (los que arranco otro programa).</summary>
    public static void Matar(string dir)
    {
        foreach (var p in Process.GetProcesses())
            try
            {
                if (new FileInfo($"/proc/{p.Id}/exe").LinkTarget?.StartsWith(dir + "/") == true)
                { p.Kill(true); p.WaitForExit(10000); }
            }
            catch { }
    }

    /// <summary>Corre un programa hasta que termine; devuelve el codigo de salida y lo que escribio.</summary>
    public static (int codigo, string salida) Correr(string exe, string args, string? dir = null,
        IDictionary<string, string>? env = null, string? entrada = null, int segundos = 120)
    {
        var psi = new ProcessStartInfo(exe, args)
        {
            WorkingDirectory = dir ?? Path.GetDirectoryName(exe)!,
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
            UseShellExecute = false,
        };
        if (env != null) foreach (var kv in env) psi.Environment[kv.Key] = kv.Value;
        using var p = Process.Start(psi)!;
        var o = p.StandardOutput.ReadToEndAsync();
        var e = p.StandardError.ReadToEndAsync();
        if (entrada != null) p.StandardInput.Write(entrada);
        p.StandardInput.Close();
        if (!p.WaitForExit(segundos * 1000)) { p.Kill(true); throw new TimeoutException(exe + " " + args); }
        return (p.ExitCode, o.Result + e.Result);
    }
}

/// <summary>Un sustituto de stubs/ corriendo como proceso mientras dura la prueba.</summary>
public sealed class Sustituto : IDisposable
{
    private readonly Process _p;
    public Sustituto(string exe, string args, string? esperarArchivo = null)
    {
        var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, WorkingDirectory = Entorno.Raiz,
            RedirectStandardOutput = true, RedirectStandardError = true };
        _p = Process.Start(psi)!;
        _p.OutputDataReceived += (_, _) => { }; _p.ErrorDataReceived += (_, _) => { };
        _p.BeginOutputReadLine(); _p.BeginErrorReadLine();
        for (var i = 0; esperarArchivo != null && !File.Exists(esperarArchivo) && i < 100; i++) Thread.Sleep(100);
    }
    /// <summary>Espera a que el puerto TCP acepte conexiones.</summary>
    public Sustituto EsperarPuerto(int puerto)
    {
        for (var i = 0; i < 100; i++)
        {
            try { using var c = new TcpClient("127.0.0.1", puerto); return this; } catch { Thread.Sleep(100); }
        }
        throw new TimeoutException("El sustituto no abrio el puerto " + puerto);
    }
    public void Dispose() { try { if (!_p.HasExited) _p.Kill(true); } catch { } _p.Dispose(); }
}
