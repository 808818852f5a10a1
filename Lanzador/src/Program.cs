using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

// Lanza POS inyectando secretos descifrados con DPAPI como variables de entorno.
internal class Program
{
    private static int Main(string[] args)
    {
        byte[] entropia = Encoding.UTF8.GetBytes("POS-M::appsettings::v1::2026"); // la misma con la que cifra CifrarConfig

        var dir = AppContext.BaseDirectory;
        var appSettings = Path.Combine(dir, "appsettings.json");
        var posExe = Path.Combine(dir, "POS.exe");
        var log = Path.Combine(dir, "cifrado.log");

        try
        {
            if (!File.Exists(posExe))
            {
                Log(log, "No encuentro POS.exe junto al lanzador: " + posExe);
                return 1;
            }

            var psi = new ProcessStartInfo
            {
                FileName = posExe,
                WorkingDirectory = dir,
                UseShellExecute = false,
            };

            // Selector: descifrar aqui y pasar claro como variables de entorno
            if (File.Exists(appSettings))
            {
                try
                {
                    var raiz = JsonNode.Parse(File.ReadAllText(appSettings)) as JsonObject;
                    void injectIfEnc(string seccion, string clave, string envVar)
                    {
                        var val = (raiz?[seccion] as JsonObject)?[clave]?.GetValue<string>();
                        if (EsCifrado(val))
                            psi.Environment[envVar] = DescifrarEntorno(val!, entropia);
                    }
                    injectIfEnc("ConnectionStrings", "Maria", "ConnectionStrings__Maria");
                    injectIfEnc("Pos", "ApiToken", "Pos__ApiToken");
                    injectIfEnc("Licencia", "Token", "Licencia__Token");
                    injectIfEnc("Licencia", "Endpoint", "Licencia__Endpoint");
                    injectIfEnc("Actualizador", "Password", "Actualizador__Password");
                }
                catch (Exception ex)
                {
                    Log(log, "AVISO: no se pudo descifrar appsettings; arranco POS sin inyectar. " + ex.Message);
                }
            }

            Process.Start(psi);
            return 0;
        }
        catch (Exception ex)
        {
            Log(log, "ERROR fatal: " + ex);
            return 1;
        }
    }

    internal static bool EsCifrado(string? v)
        => v != null && v.StartsWith("enc:v1:", StringComparison.Ordinal);

    internal static string DescifrarEntorno(string almacenado, byte[] entropia)
    {
        byte[] blob = Convert.FromBase64String(almacenado.Substring("enc:v1:".Length));
        byte[] claro = Dpapi.Desproteger(blob, entropia);
        return Encoding.UTF8.GetString(claro);
    }

    internal static void Log(string ruta, string msg)
    {
        try { File.AppendAllText(ruta, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {msg}{Environment.NewLine}"); }
        catch { /* el log nunca abate el arranque */ }
    }
}
