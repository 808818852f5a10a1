/*
 * Checks a remote JSON manifest for a newer build, reports status against the running version and
 * the license, and when allowed downloads, verifies and unpacks the package, hands it to a
 * separate updater executable and stops this process. EstadoAsync and BuscarYAplicarAsync both
 * read the license through LicenciaServicio and the manifest through LeerManifiestoAsync, and both
 * rely on PermiteAplicar for the version and license decision. Package downloads pass through
 * NormalizarUrlDescarga and, when Google Drive answers with a confirmation page,
 * ExtraerUrlConfirmacion. ActualizadorBackground resolves a fresh Actualizador each hour and calls
 * BuscarYAplicarAsync only when configured and inside the hour window.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using POS.Api.Security;
namespace POS.Api.Services;
public sealed class Actualizador
{
    private readonly HttpClient _http;
    private readonly LicenciaServicio _lic;
    private readonly IHostApplicationLifetime _vida;
    private readonly bool _habilitado;
    private readonly string _manifestUrl, _password;
    private readonly int _horaIni, _horaFin;
    private readonly string? _exeActualizadorCfg;
    public Actualizador(HttpClient http, LicenciaServicio lic,
        IHostApplicationLifetime vida, IConfiguration cfg)
    {
        _http = http;
        _lic = lic;
        _vida = vida;
        // Ten minutes applies to every request this instance makes, the small manifest read as
        // well as the package download.
        _http.Timeout = TimeSpan.FromMinutes(10);
        // A missing setting means enabled; the flag blocks only unforced runs of
        // BuscarYAplicarAsync and is otherwise just reported in Estado.
        _habilitado = cfg.GetValue<bool?>("Actualizador:Habilitado") ?? true;
        // These may still be null or blank despite the ! operator; Configurado checks both before
        // any request uses them.
        _manifestUrl = cfg.GetValue<string>("Actualizador:ManifestUrl")!;
        _password = cfg.GetValue<string>("Actualizador:Password")!;
        // Hours are clamped to 0–23 and default to a 2-to-5 window; EnHorarioNocturno treats the
        // end hour as excluded.
        _horaIni = Math.Clamp(cfg.GetValue<int?>("Actualizador:HoraInicio") ?? 2, 0, 23);
        _horaFin = Math.Clamp(cfg.GetValue<int?>("Actualizador:HoraFin") ?? 5, 0, 23);
        // Optional full path to the updater; when absent BuscarYAplicarAsync looks for
        // actualizador\Actualizador.exe under the application folder.
        _exeActualizadorCfg = cfg.GetValue<string>("Actualizador:Exe");
    }

    public bool Configurado => !string.IsNullOrWhiteSpace(_manifestUrl)
        && !string.IsNullOrWhiteSpace(_password);

    public bool EnHorarioNocturno
    {
        get
        {
            // Uses local time. With start 2 and end 5 the hours 2, 3 and 4 match; with start 22
            // and end 3 the window wraps midnight and matches 22, 23, 0, 1 and 2; equal start and
            // end never match.
            int h = DateTime.Now.Hour;
            return _horaIni <= _horaFin
                ? h >= _horaIni && h < _horaFin
                : h >= _horaIni || h < _horaFin;
        }
    }
    /// <summary>
    /// License and manifest failures do not throw here: each becomes an Estado whose message
    /// explains it, and a license error leaves the license null so it counts as not valid.
    /// </summary>
    public async Task<Estado> EstadoAsync()
    {
        string actual = LicenciaServicio.VersionApp();
        LicenciaServicio.Estado? lic = null;
        try { lic = await _lic.EstadoAsync(); } catch (Exception ex) { Logs.Omitido("Actualizador: estado de licencia", ex); }
        bool valida = lic?.Valida ?? false;
        if (!Configurado)
            return new Estado(actual, null, false, false, _habilitado, EnHorarioNocturno,
                "El auto-actualizador no está configurado.", valida, lic?.VersionTope);
        Manifiesto? m;
        try { m = await LeerManifiestoAsync(); }
        catch (Exception ex)
        {
            return new Estado(actual, null, false,
                false, _habilitado, EnHorarioNocturno,
                "No se pudo leer el manifiesto: " + ex.Message, valida, lic?.VersionTope);
        }
        if (m is null)
            return new Estado(actual, null, false, false, _habilitado,
                EnHorarioNocturno, "Manifiesto vacío.", valida, lic?.VersionTope);
        // A positive Comparar(actual, online) is what this class treats as a newer online version;
        // PermiteAplicar repeats the same test.
        bool hay = UpdatePackage.Comparar(actual, m.Version) > 0;
        bool puede = lic is not null && PermiteAplicar(lic, m.Version);
        // A folder link is only flagged when an update exists; the message then picks, in order,
        // up to date, folder link, allowed, capped by VersionTope, or license not valid.
        bool folder = hay && EsEnlaceDeCarpeta(m.Url);
        string msg = !hay ? "El sistema está actualizado."
            : folder ? "Hay una versión nueva (" + m.Version + "), pero el enlace del paquete en el manifiesto apunta a una CARPETA de Drive, no al archivo .mup. Corrige la \"url\" del latest.json."
            : puede ? "Hay una versión nueva disponible: " + m.Version + "."
            : !string.IsNullOrWhiteSpace(lic?.VersionTope) ? $"Hay una versión nueva ({m.Version}), pero tu licencia solo permite actualizar hasta la {lic!.VersionTope}. Renueva para obtener la última."
            : "Hay una versión nueva (" + m.Version + "), pero la licencia no está vigente.";
        return new Estado(actual, m.Version, hay, puede,
            _habilitado, EnHorarioNocturno, msg, valida, lic?.VersionTope);
    }
    /// <summary>
    /// Steps run in order and every refusal returns before anything is written to disk; forzar
    /// skips only the Habilitado check. A failure reading the manifest is not caught here and
    /// reaches the caller, while failures from the download onward are logged and returned as a
    /// message.
    /// </summary>
    public async Task<(bool Ok, string Mensaje)> BuscarYAplicarAsync(bool forzar = false)
    {
        if (!Configurado)
            return (false, "El auto-actualizador no está configurado.");
        if (!forzar && !_habilitado)
            return (false, "El auto-actualizador está desactivado.");
        LicenciaServicio.Estado lic;
        try { lic = await _lic.EstadoAsync(); }
        catch { return (false, "No se pudo evaluar la licencia."); }
        Manifiesto? m = await LeerManifiestoAsync();
        if (m is null || UpdatePackage.Comparar(LicenciaServicio.VersionApp(), m.Version) <= 0)
            return (false, "No hay una versión más nueva.");
        if (!PermiteAplicar(lic, m.Version))
            return (false, lic.Valida ? "No hay una versión más nueva."
                : !string.IsNullOrWhiteSpace(lic.VersionTope) ? $"Tu licencia permite actualizar solo hasta la versión {lic.VersionTope}. Renueva para instalar la {m.Version}."
                : "La licencia no está vigente; no se actualiza.");
        try
        {
            byte[] cifrado = await DescargarAsync(m.Url);
            // The hash is enforced only when the manifest supplies one; the comparison ignores
            // case because Convert.ToHexString yields uppercase.
            if (!string.IsNullOrWhiteSpace(m.Sha256)
                && !Sha256Hex(cifrado).Equals(m.Sha256, StringComparison.OrdinalIgnoreCase))
                return (false, "El paquete descargado no coincide con su huella (sha256).");
            const string LlavePublica = "-----BEGIN PUBLIC KEY-----\n"
                + "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAvFDg40cLwXklQyWrTlNY\n"
                + "p0zVFqG4/uKX8PXyspJ7+3X5M7X4TeFjTYsG5fH50W1Cu/XoAGAC8dfhbhZYEn8m\n"
                + "UDy/SZMFOgTeM377C1Y++j3udITgom4SrBSKjG9XVtCFLq4+KqFai7miKXTwMbJw\n"
                + "kGFqNy/byYfei/XfgmGG+Jc9tgA3qz7jT1p4nLTWpDJBBTjnUU0KiEU7DwihmMjK\n"
                + "YoLrmOV6CqD3t1PutiOxwaSdWaGmE7RTY/w6Tw8ZfhlYiysi8kPgsOcjKSqsj1oI\n"
                + "G584crvkBuxkOn3yA9ja6sAGXJzQdQ4P0Hms32FXrORdWkpI7TsXYDlAwK7q6owM\n"
                + "lQIDAQAB\n-----END PUBLIC KEY-----";
            // UpdatePackage.Abrir takes the downloaded bytes, the configured password and the
            // embedded public key and yields the package version and zip content; any exception
            // there lands in the catch below.
            var (version, zipBytes) = UpdatePackage.Abrir(cifrado, _password, LlavePublica);
            string posDir = AppContext.BaseDirectory.TrimEnd('\\', '/');
            // Staging is emptied first so files from an earlier attempt cannot mix with this
            // package; creating it also creates the _update folder the zip is written to next.
            string staging = Path.Combine(posDir, "_update", "staging");
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            Directory.CreateDirectory(staging);
            string zipPath = Path.Combine(posDir, "_update", "paquete-" + version + ".zip");
            await File.WriteAllBytesAsync(zipPath, zipBytes);
            // Extraction overwrites existing files; removing the temporary zip afterwards is best
            // effort and a failure is ignored.
            System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, staging, true);
            try { File.Delete(zipPath); } catch { }
            if (!File.Exists(Path.Combine(staging, "POS.exe")))
                return (false, "El paquete no contiene POS.exe; se canceló por seguridad.");
            // The package's appsettings.json is removed so the installation keeps its own
            // settings; a failed deletion is only logged.
            string cfgPkg = Path.Combine(staging, "appsettings.json");
            if (File.Exists(cfgPkg))
                try { File.Delete(cfgPkg); }
                catch (Exception ex) { Logs.Omitido("Actualizador: no se pudo quitar appsettings.json del paquete", ex); }
            // ProcessPath can be null; the fallback assumes POS.exe in the application folder.
            string? exe = Environment.ProcessPath;
            if (exe is null) exe = Path.Combine(posDir, "POS.exe");
            string actualizador = _exeActualizadorCfg ?? Path.Combine(posDir, "actualizador", "Actualizador.exe");
            if (!File.Exists(actualizador))
                return (false, "No encuentro Actualizador.exe: " + actualizador);
            int posPid = Environment.ProcessId;
            // The updater receives, in order, the staging folder, the install folder, the
            // executable to relaunch and this process id, and runs as a separate process from its
            // own folder.
            var psi = new System.Diagnostics.ProcessStartInfo(actualizador)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(actualizador),
                ArgumentList = { staging, posDir, exe, posPid.ToString() }
            };
            System.Diagnostics.Process.Start(psi);
            // Shutdown waits 1.5 seconds on a background task so this method can return its
            // message before the host stops.
            _ = Task.Run(async () => { await Task.Delay(1500); _vida.StopApplication(); });
            return (true, "Descargada la versión " + version
                + ". El sistema se reiniciará para aplicarla.");
        }
        catch (Exception ex)
        {
            Logs.Error("Actualizador: no se pudo aplicar la actualización", ex);
            return (false, "No se pudo descargar o aplicar la actualización: " + ex.Message);
        }
    }
    /// <summary>
    /// The target must be newer. A valid license allows any newer version; otherwise only a
    /// VersionTope lets it through, and only when Comparar(objetivo, VersionTope) is zero or
    /// positive, meaning the target is no newer than the cap under the ordering used above.
    /// </summary>
    private static bool PermiteAplicar(LicenciaServicio.Estado lic, string objetivo)
    {
        if (UpdatePackage.Comparar(LicenciaServicio.VersionApp(), objetivo) <= 0)
            return false;
        if (lic.Valida)
            return true;
        if (string.IsNullOrWhiteSpace(lic.VersionTope))
            return false;
        return UpdatePackage.Comparar(objetivo, lic.VersionTope) >= 0;
    }
    /// <summary>
    /// Throws on HTTP or JSON errors; a JSON null body yields null, which both callers treat as
    /// having no manifest.
    /// </summary>
    private async Task<Manifiesto?> LeerManifiestoAsync()
    {
        string json = await _http.GetStringAsync(_manifestUrl);
        return JsonSerializer.Deserialize<Manifiesto>(json);
    }
    /// <summary>
    /// The link is normalized first. When the response is an HTML page rather than the file, the
    /// confirmation link is pulled from that page and fetched once more, and that body is returned
    /// as it comes.
    /// </summary>
    private async Task<byte[]> DescargarAsync(string url)
    {
        url = NormalizarUrlDescarga(url);
        using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();
        if (resp.Content.Headers.ContentType?.MediaType == "text/html")
        {
            string html = await resp.Content.ReadAsStringAsync();
            string? enlace = ExtraerUrlConfirmacion(html, url);
            if (enlace is null)
                throw new InvalidOperationException(
                    "Google Drive pidió confirmación y no pude obtener el enlace directo. "
                    + "Usa un enlace drive.usercontent.google.com/download?...&confirm=t en el manifiesto.");
            using var respDirecta = await _http.GetAsync(enlace, HttpCompletionOption.ResponseHeadersRead);
            respDirecta.EnsureSuccessStatusCode();
            return await respDirecta.Content.ReadAsByteArrayAsync();
        }
        return await resp.Content.ReadAsByteArrayAsync();
    }
    private static bool EsEnlaceDeCarpeta(string url)
        => !string.IsNullOrWhiteSpace(url)
           && url.Contains("/drive/folders/", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Folder links are refused with an exception. A /file/d/ path or an id= query value of 20 or
    /// more letters, digits, underscores or dashes is rewritten to the drive.usercontent.google.com
    /// direct-download form with confirm=t; any other URL is returned unchanged.
    /// </summary>
    internal static string NormalizarUrlDescarga(string url)
    {
        if (EsEnlaceDeCarpeta(url))
            throw new InvalidOperationException(
                "El enlace del paquete apunta a una CARPETA de Drive, no al archivo .mup. "
                + "Comparte el .mup como archivo y pon su enlace directo en la \"url\" del latest.json.");
        var m = System.Text.RegularExpressions.Regex.Match(url, @"/file/d/([A-Za-z0-9_-]{20,})");
        if (!m.Success)
            m = System.Text.RegularExpressions.Regex.Match(url, @"[?&]id=([A-Za-z0-9_-]{20,})");
        if (m.Success)
            return "https://drive.usercontent.google.com/download?id=" + m.Groups[1].Value
                + "&export=download&confirm=t";
        return url;
    }
    /// <summary>
    /// Tries the download form first: when its action is the usercontent endpoint, the id, confirm
    /// and uuid inputs are read, confirm defaulting to t and uuid left out when empty, and a
    /// missing id falls through. Otherwise an href to /uc?export=download containing confirm= is
    /// made absolute on drive.google.com with &amp;amp; unescaped. Returns null when neither
    /// matches.
    /// </summary>
    private static string? ExtraerUrlConfirmacion(string html, string urlOriginal)
    {
        // Matches only the exact form name="n" value="..." with a single space, returning empty
        // text when absent.
        string Campo(string n)
        {
            var m = System.Text.RegularExpressions.Regex.Match(
                html, "name=\"" + n + "\" value=\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : "";
        }
        var a = System.Text.RegularExpressions.Regex.Match(
            html, @"action=""(https://drive\.usercontent\.google\.com/download)""");
        if (a.Success)
        {
            string baseUrl = a.Groups[1].Value;
            string id = Campo("id"), confirm = Campo("confirm"), uuid = Campo("uuid");
            if (id.Length > 0)
                return baseUrl + "?id=" + id + "&export=download&confirm=" + (confirm.Length > 0 ? confirm : "t")
                    + (uuid.Length > 0 ? "&uuid=" + uuid : "");
        }
        var h = System.Text.RegularExpressions.Regex.Match(
            html, @"href=""(/uc\?export=download[^""]*confirm=[^""]*)""");
        if (h.Success)
            return "https://drive.google.com" + h.Groups[1].Value.Replace("&amp;", "&");
        return null;
    }
    private static string Sha256Hex(byte[] b)
    {
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(b));
    }
    /// <summary>
    /// Mapped from lowercase JSON names; version and url default to empty text when the manifest
    /// omits them.
    /// </summary>
    private sealed class Manifiesto
    {
        [System.Text.Json.Serialization.JsonPropertyName("version")]
        public string Version { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("url")]
        public string Url { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("sha256")]
        public string? Sha256 { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("notas")]
        public string? Notas { get; set; }
    }
    public sealed record Estado(
        string VersionActual, string? VersionOnline,
        bool HayActualizacion, bool PuedeActualizar,
        bool Habilitado, bool EnHorario, string Mensaje,
        bool LicenciaVigente = false, string? VersionTope = null);
}
public sealed class ActualizadorBackground : Microsoft.Extensions.Hosting.BackgroundService
{
    private readonly IServiceScopeFactory _scopes;
    public ActualizadorBackground(IServiceScopeFactory scopes) => _scopes = scopes;
    /// <summary>
    /// Waits two minutes after start-up before the first check; cancellation during this or any
    /// later wait ends the service quietly.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        try { await Task.Delay(TimeSpan.FromMinutes(2), stop); }
        catch { return; }
        // Checks once per hour and only acts inside the night window; a new scope per pass gives a
        // fresh Actualizador, and errors and refusals are logged while the loop keeps running.
        while (!stop.IsCancellationRequested)
        {
            try
            {
                using var scope = _scopes.CreateScope();
                var act = scope.ServiceProvider.GetRequiredService<Actualizador>();
                if (act.Configurado && act.EnHorarioNocturno)
                {
                    var (ok, msg) = await act.BuscarYAplicarAsync();
                    if (!ok) Logs.Warn("Actualizador: revisión nocturna: " + msg);
                }
            }
            catch (Exception ex) { Logs.Error("Actualizador: revisión nocturna", ex); }
            try { await Task.Delay(TimeSpan.FromHours(1), stop); }
            catch { break; }
        }
    }
}
