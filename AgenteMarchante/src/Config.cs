/*
 * Holds the agent's settings, starting from field defaults, then values from agente-marchante.json
 * beside the executable, then command-line arguments, each layer overriding the one before only
 * when its value passes the same checks. Cargar builds the instance and collects warnings for the
 * caller to log. Guardar writes the settings back to the path Cargar stored in Ruta, under the
 * same JSON keys Cargar reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

// Configuración persistente en agente-marchante.json (junto al ejecutable)
sealed class Config
{
    public int PuertoBascula = 9101;
    public string ComBascula;
    /// <summary>
    /// Both the file and --poll-ms accept only 100 to 2000 milliseconds, so 50 or 5000 leaves the
    /// earlier value in place.
    /// </summary>
    public int PollMs = 300;
    public int PuertoImpresora = 9102;
    public string Impresora = "";
    public string ComImpresora;
    public int Baudios = 9600;
    public string Ruta = "";
    public List<string> OrigenesExtra = new List<string>();

    public void Guardar()
    {
        // With no path, as on an instance not built by Cargar, nothing is written; write failures
        // are ignored so saving never throws.
        if (string.IsNullOrEmpty(Ruta)) return;
        // The property names match the keys Cargar reads, so a saved file loads back; Ruta itself
        // is not stored.
        var o = new { puertoBascula = PuertoBascula, comBascula = ComBascula, pollMs = PollMs,
                      puertoImpresora = PuertoImpresora, impresora = Impresora, comImpresora = ComImpresora,
                      baudios = Baudios, origenesExtra = OrigenesExtra };
        try { File.WriteAllText(Ruta, System.Text.Json.JsonSerializer.Serialize(o, new System.Text.Json.JsonSerializerOptions { WriteIndented = true })); }
        catch { }
    }

    public static Config Cargar(string[] args, out List<string> avisos)
    {
        avisos = new List<string>();
        var cfg = new Config();
        string ruta = Path.Combine(AppContext.BaseDirectory, "agente-marchante.json");
        cfg.Ruta = ruta;
        // A missing file is created with default values but not read back, so the field defaults
        // apply for this run.
        if (!File.Exists(ruta))
        {
            try { File.WriteAllText(ruta, "{\r\n  \"puertoBascula\": 9101,\r\n  \"comBascula\": null,\r\n  \"pollMs\": 300,\r\n  \"puertoImpresora\": 9102,\r\n  \"impresora\": \"\",\r\n  \"comImpresora\": null,\r\n  \"baudios\": 9600,\r\n  \"origenesExtra\": []\r\n}\r\n"); } catch { }
        }
        else
        {
            // Unreadable or malformed JSON is reported through avisos instead of thrown, and the
            // run continues with the defaults.
            try
            {
                using (var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(ruta)))
                {
                    var root = doc.RootElement;
                    int v; System.Text.Json.JsonElement e;
                    // A key is taken only if present, of the right kind and in range; otherwise
                    // the field keeps its default, e.g. a puertoBascula of 70000 leaves 9101.
                    if (root.TryGetProperty("puertoBascula", out e) && e.TryGetInt32(out v) && v > 0 && v < 65536) cfg.PuertoBascula = v;
                    if (root.TryGetProperty("comBascula", out e) && e.ValueKind == System.Text.Json.JsonValueKind.String) cfg.ComBascula = e.GetString();
                    if (root.TryGetProperty("pollMs", out e) && e.TryGetInt32(out v) && v >= 100 && v <= 2000) cfg.PollMs = v;
                    if (root.TryGetProperty("puertoImpresora", out e) && e.TryGetInt32(out v) && v > 0 && v < 65536) cfg.PuertoImpresora = v;
                    if (root.TryGetProperty("impresora", out e) && e.ValueKind == System.Text.Json.JsonValueKind.String) cfg.Impresora = e.GetString() ?? "";
                    if (root.TryGetProperty("comImpresora", out e) && e.ValueKind == System.Text.Json.JsonValueKind.String) cfg.ComImpresora = e.GetString();
                    if (root.TryGetProperty("baudios", out e) && e.TryGetInt32(out v) && v > 0) cfg.Baudios = v;
                    // Entries that are not strings or are blank after trimming are dropped, and a
                    // trailing slash is removed and they are lowercased so they match how
                    // OrigenWebPermitido normalises origins.
                    if (root.TryGetProperty("origenesExtra", out e) && e.ValueKind == System.Text.Json.JsonValueKind.Array)
                        cfg.OrigenesExtra = e.EnumerateArray().Where(x => x.ValueKind == System.Text.Json.JsonValueKind.String)
                                             .Select(x => (x.GetString() ?? "").Trim().TrimEnd('/').ToLowerInvariant()).Where(x => x.Length > 0).ToList();
                }
            }
            catch (Exception ex) { avisos.Add("agente-marchante.json invalido; uso defaults. " + ex.Message); }
        }
        // Arguments are applied after the file, so they win; a flag with an empty or out-of-range
        // value, such as --bascula-com= or --poll-ms=50, is ignored.
        foreach (string arg in args)
        {
            int v;
            // Each numeric offset equals its prefix length, e.g. 13 for "--bascula-ws=", so only
            // the text after the equals sign is parsed.
            if (arg.StartsWith("--bascula-ws=") && int.TryParse(arg.AsSpan(13), out v) && v > 0 && v < 65536) cfg.PuertoBascula = v;
            else if (arg.StartsWith("--bascula-com=") && arg.Length > 14) cfg.ComBascula = arg.Substring(14);
            else if (arg.StartsWith("--poll-ms=") && int.TryParse(arg.AsSpan(10), out v) && v >= 100 && v <= 2000) cfg.PollMs = v;
            else if (arg.StartsWith("--impresora-puerto=") && int.TryParse(arg.AsSpan(19), out v) && v > 0 && v < 65536) cfg.PuertoImpresora = v;
            else if (arg.StartsWith("--impresora=") && arg.Length > 12) cfg.Impresora = arg.Substring(12);
            else if (arg.StartsWith("--impresora-com=") && arg.Length > 16) cfg.ComImpresora = arg.Substring(16);
        }
        return cfg;
    }
}
