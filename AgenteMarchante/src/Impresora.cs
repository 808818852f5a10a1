using System.IO.Ports;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

static class Impresora
{
    public static void Iniciar(Config cfg, Action<string> log)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{cfg.PuertoImpresora}/");
        try { listener.Start(); }
        catch (Exception ex) { log($"Impresora: no pude escuchar en {cfg.PuertoImpresora} -> {ex.Message}"); return; }
        _ = Task.Run(() => Aceptar(listener, cfg, log));
    }

    static async Task Aceptar(HttpListener listener, Config cfg, Action<string> log)
    {
        while (true)
        {
            try
            {
                var ctx = await listener.GetContextAsync();
                var path = ctx.Request.Url?.AbsolutePath ?? "/";
                if (!Origen.Autorizado(ctx.Request)) { log("Impresora: rechazado origen no permitido: " + ctx.Request.Headers["Origin"]); ctx.Response.StatusCode = 403; ctx.Response.Close(); continue; }

                if (ctx.Request.HttpMethod == "OPTIONS")
                {
                    Origen.Cors(ctx.Request, ctx.Response);
                    ctx.Response.StatusCode = 204; ctx.Response.Close(); continue;
                }

                if (path == "/" && ctx.Request.HttpMethod == "POST")
                {
                    using var sr = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                    var texto = await sr.ReadToEndAsync();
                    try
                    {
                        // El ticket llega como texto y va a la impresora en la página de códigos 437.
                        var bytes = Encoding.GetEncoding(437).GetBytes(texto);
                        if (!string.IsNullOrEmpty(cfg.ComImpresora)) Serie(cfg.ComImpresora, cfg.Baudios, bytes);
                        else Spooler(cfg.Impresora, bytes);
                        log($"Impresora: ticket impreso ({bytes.Length} bytes).");
                        await Bascula.EnviarJson(ctx, "{\"ok\":true}");
                    }
                    catch (Exception ex)
                    {
                        log("Impresora: " + ex.Message);
                        await Bascula.EnviarJson(ctx, "{\"ok\":false,\"error\":\"" + Bascula.Esc(ex.Message) + "\"}", 500);
                    }
                    continue;
                }

                ctx.Response.StatusCode = 404; ctx.Response.Close();
            }
            catch (Exception ex) { log("Impresora HTTP: " + ex.Message); }
        }
    }

    static void Serie(string puerto, int baudios, byte[] bytes)
    {
        using var sp = new SerialPort(puerto, baudios, Parity.None, 8, StopBits.One) { Handshake = Handshake.None, WriteTimeout = 5000 };
        sp.Open();
        sp.Write(bytes, 0, bytes.Length);
        // Espera a que salga todo antes de cerrar el puerto.
        while (sp.BytesToWrite > 0) Thread.Sleep(20);
    }

    // Trabajo RAW por el spooler de Windows; sin nombre, la impresora predeterminada.
    static void Spooler(string nombre, byte[] bytes)
    {
        if (string.IsNullOrEmpty(nombre))
        {
            int n = 256; var sb = new StringBuilder(n);
            if (!GetDefaultPrinter(sb, ref n)) throw new InvalidOperationException("No hay impresora predeterminada.");
            nombre = sb.ToString();
        }
        if (!OpenPrinter(nombre, out var h, IntPtr.Zero)) throw new InvalidOperationException($"No pude abrir la impresora '{nombre}' (error {Marshal.GetLastWin32Error()}).");
        try
        {
            var doc = new DOC_INFO_1 { pDocName = "Ticket", pDataType = "RAW" };
            if (StartDocPrinter(h, 1, doc) == 0) throw new InvalidOperationException($"StartDocPrinter fallo (error {Marshal.GetLastWin32Error()}).");
            try
            {
                StartPagePrinter(h);
                bool ok = WritePrinter(h, bytes, bytes.Length, out var escritos);
                EndPagePrinter(h);
                if (!ok || escritos != bytes.Length) throw new InvalidOperationException($"WritePrinter fallo (error {Marshal.GetLastWin32Error()}).");
            }
            finally { EndDocPrinter(h); }
        }
        finally { ClosePrinter(h); }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    class DOC_INFO_1 { public string? pDocName; public string? pOutputFile; public string? pDataType; }

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "OpenPrinterW")]
    static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);
    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool ClosePrinter(IntPtr hPrinter);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "StartDocPrinterW")]
    static extern int StartDocPrinter(IntPtr hPrinter, int level, [In] DOC_INFO_1 di);
    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool EndDocPrinter(IntPtr hPrinter);
    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool StartPagePrinter(IntPtr hPrinter);
    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool EndPagePrinter(IntPtr hPrinter);
    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool WritePrinter(IntPtr hPrinter, byte[] pBytes, int dwCount, out int dwWritten);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "GetDefaultPrinterW")]
    static extern bool GetDefaultPrinter(StringBuilder pszBuffer, ref int pcchBuffer);
}
