using System.IO;

namespace POS.Api.Services;

/// <summary>Bitácora de errores del POS: agrega líneas a logs/pos-AAAAMMdd.log (se rota por día).
/// Sirve para ver QUÉ falla cuando la página cae por un error transitorio.</summary>
public static class Logs
{
    private static readonly object _lock = new();
    private static string Dir => Path.Combine(AppContext.BaseDirectory, "logs");

    /// <summary>
    /// The stack trace is appended after a newline, so one entry can span several lines of the
    /// file.
    /// </summary>
    public static void Error(string contexto, Exception ex) =>
        Escribir("ERROR", $"{contexto} :: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");

    public static void Error(string mensaje) => Escribir("ERROR", mensaje);
    public static void Warn(string mensaje) => Escribir("WARN", mensaje);
    public static void Info(string mensaje) => Escribir("INFO", mensaje);
    public static void Omitido(string contexto, Exception ex) =>
        Escribir("WARN", $"{contexto} (se omitió y se siguió) :: {ex.GetType().Name}: {ex.Message}");

    private static void Escribir(string nivel, string mensaje)
    {
        try
        {
            // Any failure here, including a full disk or missing permissions, is swallowed by the
            // catch below, so log lines can be lost silently.
            Directory.CreateDirectory(Dir);
            var archivo = Path.Combine(Dir, $"pos-{DateTime.Now:yyyyMMdd}.log");
            var linea = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{nivel}] {mensaje}{Environment.NewLine}";
            // The lock only serializes writers inside this process; the day file is chosen from
            // local time before the lock is taken.
            lock (_lock) File.AppendAllText(archivo, linea);
        }
        catch
        {
            // la bitácora nunca debe tumbar el POS
        }
    }
}
