/*
 * Client for a remote license endpoint read from Licencia:Endpoint, with an optional
 * Licencia:Token. All three calls POST JSON to the same endpoint and differ only by the accion
 * field: revalidar, demo or lic. When a token is present, it is sent both as a Bearer header and
 * inside the body. Each call returns null or does nothing if the endpoint is unset, the status is
 * non-success, or any exception occurs, including a timeout.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;

namespace POS.Api.Services;

public sealed class LicenciaOnline
{
    private readonly HttpClient _http;
    private readonly string? _endpoint, _token;
    public LicenciaOnline(HttpClient http, IConfiguration cfg)
    {
        _http = http;
        // This changes the injected HttpClient and must run before its first request, since
        // HttpClient throws if Timeout is set after sending has started.
        _http.Timeout = TimeSpan.FromSeconds(12);
        _endpoint = cfg.GetValue<string>("Licencia:Endpoint");
        _token = cfg.GetValue<string>("Licencia:Token");
    }
    /// <summary>
    /// Only the endpoint decides whether online calls happen. A missing token still allows
    /// requests, just without authorization.
    /// </summary>
    public bool Configurado => !string.IsNullOrWhiteSpace(_endpoint);

    public async Task<Respuesta?> RevalidarAsync(string usuario, string password, string huella, string version)
    {
        if (!Configurado) return null;
        try
        {
            using var msg = new HttpRequestMessage(HttpMethod.Post, _endpoint);
            if (!string.IsNullOrWhiteSpace(_token)) msg.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token);
            msg.Content = JsonContent.Create(new { accion = "revalidar", usuario, password, huella, version, token = _token });
            using var resp = await _http.SendAsync(msg);
            // A non-success status gives null, which is the same result as an unconfigured client
            // or a caught exception.
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadFromJsonAsync<Respuesta>();
        }
        catch { return null; }
    }

    /// <summary>
    /// Reply shape shared by all calls, with the attributes mapping the lowercase JSON names. Dates
    /// such as Vence and DemoInicio stay strings, and integer fields are 0 when absent from the
    /// reply.
    /// </summary>
    public sealed class Respuesta
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("activa")] public bool Activa { get; set; }
        [JsonPropertyName("cliente")] public string? Cliente { get; set; }
        [JsonPropertyName("tipo")] public string? Tipo { get; set; }
        [JsonPropertyName("vence")] public string? Vence { get; set; }
        [JsonPropertyName("seatsCompradas")] public int SeatsCompradas { get; set; }
        [JsonPropertyName("seatsActivadas")] public int SeatsActivadas { get; set; }
        [JsonPropertyName("version")] public string? Version { get; set; }
        [JsonPropertyName("compraAnual")] public string? CompraAnual { get; set; }
        [JsonPropertyName("compraPerpetua")] public string? CompraPerpetua { get; set; }
        [JsonPropertyName("compraRenovacion")] public string? CompraRenovacion { get; set; }
        [JsonPropertyName("renovacionDescuento")] public int RenovacionDescuento { get; set; }
        [JsonPropertyName("mensaje")] public string? Mensaje { get; set; }
        [JsonPropertyName("estadoAsiento")] public string? EstadoAsiento { get; set; }
        [JsonPropertyName("demoInicio")] public string? DemoInicio { get; set; }
    }

    /// <summary>
    /// Asks the endpoint for the demo start tied to this huella and version. Only the demoInicio
    /// field of the reply is returned, and it is null when absent or on any failure.
    /// </summary>
    public async Task<string?> DemoInicioAsync(string huella, string version)
    {
        if (!Configurado) return null;
        try
        {
            using var msg = new HttpRequestMessage(HttpMethod.Post, _endpoint);
            if (!string.IsNullOrWhiteSpace(_token)) msg.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token);
            msg.Content = JsonContent.Create(new { accion = "demo", huella, version, token = _token });
            using var resp = await _http.SendAsync(msg);
            if (!resp.IsSuccessStatusCode) return null;
            return (await resp.Content.ReadFromJsonAsync<Respuesta>())?.DemoInicio;
        }
        catch { return null; }
    }

    /// <summary>
    /// Sends usuario and huella with accion lic. It returns without sending when usuario is blank
    /// or no endpoint is set.
    /// </summary>
    public async Task ReportarLicAsync(string usuario, string huella)
    {
        if (!Configurado || string.IsNullOrWhiteSpace(usuario)) return;
        try
        {
            using var msg = new HttpRequestMessage(HttpMethod.Post, _endpoint);
            if (!string.IsNullOrWhiteSpace(_token)) msg.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token);
            msg.Content = JsonContent.Create(new { usuario, huella, accion = "lic", token = _token });
            // The response is only disposed. Its status and body are never read, and errors are
            // swallowed below.
            using var resp = await _http.SendAsync(msg);
        }
        catch { }
    }
}
