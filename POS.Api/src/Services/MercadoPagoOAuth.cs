/*
 * Builds the Mercado Pago authorization redirect URL and obtains or renews OAuth tokens. Both
 * public token methods only differ in the anonymous payload they pass to PedirTokenAsync, which
 * serializes it, posts it, and maps the reply to a Tokens record with an absolute UTC expiry.
 * Connection errors, non-success statuses and replies without an access token all surface as
 * MercadoPagoException.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace POS.Api.Services;

// Cliente OAuth de Mercado Pago: UrlAutorizacion (redireccion del navegador a la app MP),
// IntercambiarCodigoAsync (codigo de autorizacion + client_id + secret) y RefrescarAsync
// (refresh_token). POST JSON a /oauth/token; devuelve access_token + refresh_token +
// expiracion + user_id.
public sealed class MercadoPagoOAuth
{
    private readonly HttpClient _http;
    private readonly string TokenUrl;
    private readonly string AuthUrl;

    public MercadoPagoOAuth(HttpClient http, IConfiguration cfg)
    {
        _http = http;
        // The token path is appended as-is to the configured base URL or to the public API host.
        TokenUrl = (cfg.GetValue<string>("MercadoPago:ApiUrl") ?? "https://api.mercadopago.com") + "/oauth/token";
        AuthUrl = cfg.GetValue<string>("MercadoPago:AuthUrl") ?? "https://auth.mercadopago.com.mx/authorization";
    }

    // GET authorization?client_id=X&response_type=code&platform_id=mp&state=Y&redirect_uri=Z
    public string UrlAutorizacion(string clientId, string redirectUri, string state) =>
        $"{AuthUrl}?client_id={Uri.EscapeDataString(clientId)}&response_type=code&platform_id=mp" +
        $"&state={Uri.EscapeDataString(state)}&redirect_uri={Uri.EscapeDataString(redirectUri)}";

    /// <summary>
    /// Anonymous-type member names are serialized exactly as written, so they become the snake_case
    /// keys of the request body; the code key takes its name from the parameter.
    /// </summary>
    public Task<Tokens> IntercambiarCodigoAsync(string clientId, string clientSecret, string code, string redirectUri, CancellationToken ct = default) =>
        PedirTokenAsync(new { client_id = clientId, client_secret = clientSecret, grant_type = "authorization_code", code, redirect_uri = redirectUri }, ct);

    public Task<Tokens> RefrescarAsync(string clientId, string clientSecret, string refreshToken, CancellationToken ct = default) =>
        PedirTokenAsync(new { client_id = clientId, client_secret = clientSecret, grant_type = "refresh_token", refresh_token = refreshToken }, ct);

    private async Task<Tokens> PedirTokenAsync(object payload, CancellationToken ct)
    {
        var cuerpo = JsonSerializer.Serialize(payload);
        using var req = new HttpRequestMessage(HttpMethod.Post, TokenUrl)
        {
            Content = new StringContent(cuerpo, System.Text.Encoding.UTF8, "application/json"),
        };
        HttpResponseMessage resp;
        // Only HttpRequestException is wrapped; a cancellation through ct propagates unchanged.
        try { resp = await _http.SendAsync(req, ct); }
        catch (HttpRequestException e) { throw new MercadoPagoException("No se pudo conectar con Mercado Pago (OAuth). " + e.Message, e); }
        var txt = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode) throw new MercadoPagoException($"Mercado Pago (OAuth) respondió {(int)resp.StatusCode}. {Recortar(txt)}");
        var dto = JsonSerializer.Deserialize<TokenResp>(txt, OpcionesJson);
        if (dto is null || string.IsNullOrEmpty(dto.AccessToken)) throw new MercadoPagoException("Mercado Pago no devolvió el token.");
        // Example: expires_in 21600 gives UtcNow plus six hours, while a missing or zero value
        // falls back to 3600 seconds.
        var expira = DateTime.UtcNow.AddSeconds(dto.ExpiresIn > 0 ? dto.ExpiresIn : 3600);
        // A user_id of 0, which is also its value when absent, becomes null.
        return new Tokens(dto.AccessToken, dto.RefreshToken, expira, dto.UserId > 0 ? dto.UserId.ToString() : null);
    }

    /// <summary>
    /// Bounds error messages: a 1000-character body becomes its first 400 characters plus an
    /// ellipsis.
    /// </summary>
    private static string Recortar(string s) => s.Length > 400 ? s[..400] + "…" : s;

    private static readonly JsonSerializerOptions OpcionesJson = new() { PropertyNameCaseInsensitive = true };

    public sealed record Tokens(string AccessToken, string? RefreshToken, DateTime Expira, string? UserId);

    private sealed class TokenResp
    {
        [JsonPropertyName("access_token")]  public string? AccessToken  { get; set; }
        [JsonPropertyName("refresh_token")] public string? RefreshToken { get; set; }
        /// <summary>
        /// These long fields stay 0 when the reply omits them, which PedirTokenAsync treats as
        /// missing.
        /// </summary>
        [JsonPropertyName("expires_in")]    public long     ExpiresIn    { get; set; }
        [JsonPropertyName("user_id")]       public long     UserId       { get; set; }
    }
}
