/*
 * Starts the agent: loads settings, hands the extra allowed origins to Origen, and builds one
 * logger that the scale and printer components share. It then starts both, logs a heartbeat every
 * 30 seconds and keeps the process alive indefinitely.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

class Program
{
    static async Task Main(string[] args)
    {
        List<string> avisos;
        Config cfg = Config.Cargar(args, out avisos);
        Origen.Extra = cfg.OrigenesExtra;
        string logPath = Path.Combine(AppContext.BaseDirectory, "agente-marchante.log");
        object logLock = new object();
        Action<string> log = (string m) =>
        {
            string linea = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {m}";
            Console.WriteLine(linea);
            // The lock serialises the size check, rotation and append across concurrent callers;
            // the console write stays outside it.
            lock (logLock)
            {
                try
                {
                    var fi = new FileInfo(logPath);
                    // Past 5 MB (5,242,880 bytes) the log moves to .log.1, replacing any older
                    // copy, and the append starts a new file; errors are swallowed so logging
                    // never throws.
                    if (fi.Exists && fi.Length > 5 * 1024 * 1024)
                        File.Move(logPath, logPath + ".1", true);   // rota a >5 MB
                    File.AppendAllText(logPath, linea + Environment.NewLine);
                }
                catch { }
            }
        };

        // Makes legacy code-page encodings available through Encoding.GetEncoding for the rest of
        // the process.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        // Config warnings are logged only now because the logger did not exist while loading.
        foreach (string a in avisos) log(a);
        log($"Agente Marchante v1.1.0 — bascula ws://127.0.0.1:{cfg.PuertoBascula}/peso , impresora http://127.0.0.1:{cfg.PuertoImpresora}/");
        log("Seguridad: solo se aceptan ordenes de este equipo o de la red local." +
            (cfg.OrigenesExtra.Count > 0 ? " Extra: " + string.Join(", ", cfg.OrigenesExtra) : ""));

        Bascula.Iniciar(cfg, log);
        Impresora.Iniciar(cfg, log);

        // Latido cada 30s (diagnóstico: confirma que el agente está vivo)
        _ = Task.Run(async () =>
        {
            while (true)
            {
                await Task.Delay(30000);
                log($"Heartbeat: WS={Bascula.Clientes}, bascula={Bascula.Estado}");
            }
        });

        await Task.Delay(-1);           // vivir hasta que el proceso se cierre
    }
}
