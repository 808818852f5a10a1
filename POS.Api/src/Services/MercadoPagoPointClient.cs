/*
 * Wraps the Mercado Pago REST endpoints for Point card terminals: listing terminals, switching one
 * to PDV mode, creating a charge order, polling its status, cancelling it and posting simulated
 * payment events. Every public method builds an HttpRequestMessage and passes it to EnviarAsync,
 * which adds the bearer token and optional integrator and platform headers, sends the request, and
 * either returns the raw body or throws MercadoPagoException. Replies are deserialized into
 * private response classes using one shared set of JSON options. The access token is supplied on
 * each call, while the base URL and header IDs are read once from configuration in the
 * constructor. The Sandbox flag is only exposed to callers; none of these methods read it.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;

namespace POS.Api.Services;

public sealed class MercadoPagoPointClient
{
    private readonly string Base;
    private readonly HttpClient _http;
    private readonly bool _sandbox;
    private readonly string _integratorId;
    private readonly string _platformId;
    /// <summary>
    /// Case-insensitive reads map "id" and "status" onto Id and Status without attributes;
    /// WhenWritingNull drops null members from the anonymous request bodies.
    /// </summary>
    private static readonly JsonSerializerOptions OpcionesJson = new()
    {
        PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public MercadoPagoPointClient(HttpClient http, IConfiguration cfg)
    {
        _http = http;
        // Missing keys fall back to the public API host and to empty IDs, and EnviarAsync skips a
        // header whose ID is blank.
        Base = cfg.GetValue<string>("MercadoPago:ApiUrl") ?? "https://api.mercadopago.com";
        // GetValue<bool> gives false when the key is absent.
        _sandbox = cfg.GetValue<bool>("MercadoPago:SandboxPruebas");
        _integratorId = cfg.GetValue<string>("MercadoPago:IntegratorId") ?? "";
        _platformId = cfg.GetValue<string>("MercadoPago:PlatformId") ?? "";
    }

    public bool Sandbox => _sandbox;

    public async Task<List<Terminal>> ListarTerminalesAsync(string accessToken, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, $"{Base}/terminals/v1/list");
        var res = await EnviarAsync(req, accessToken, ct);
        var raw = JsonSerializer.Deserialize<TerminalsResp>(res, OpcionesJson);
        // A null body, a missing "data" or a missing "terminals" all yield an empty list instead
        // of null.
        return raw?.Data?.Terminals ?? [];
    }

    public async Task PonerModoPdvAsync(string accessToken, string terminalId, CancellationToken ct = default)
    {
        // The setup endpoint takes an array of terminals; here it holds one entry with the mode
        // set to "PDV".
        var body = JsonSerializer.Serialize(new { terminals = new[] { new { id = terminalId, operating_mode = "PDV" } } }, OpcionesJson);
        using var req = new HttpRequestMessage(HttpMethod.Patch, $"{Base}/terminals/v1/setup")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };
        // A fresh key is generated on every call, so repeated calls are not collapsed into one by
        // this key.
        req.Headers.TryAddWithoutValidation("X-Idempotency-Key", Guid.NewGuid().ToString("N"));
        await EnviarAsync(req, accessToken, ct);
    }

    public async Task<string> CrearCobroAsync(string accessToken, string terminalId, decimal montoPesos, string referenciaExterna, bool imprimirEnTerminal = true, CancellationToken ct = default)
    {
        // The cleaned reference is sent as external_reference and also forms the idempotency key
        // below.
        var referencia = SanitizarRef(referenciaExterna);
        var body = JsonSerializer.Serialize(new
        {
            type = "point",
            external_reference = referencia,
            transactions = new { payments = new[] { new { amount = montoPesos.ToString("F2", CultureInfo.InvariantCulture) } } },
            config = new { point = new { terminal_id = terminalId, print_on_terminal = imprimirEnTerminal ? "seller_ticket" : "no_ticket" } }
        }, OpcionesJson);

        using var req = new HttpRequestMessage(HttpMethod.Post, $"{Base}/v1/orders")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };
        // The key derives from the reference, so two calls with the same reference send the same
        // key; for example "venta-17" gives "ord-venta-17".
        req.Headers.TryAddWithoutValidation("X-Idempotency-Key", string.IsNullOrWhiteSpace(referencia) ? Guid.NewGuid().ToString("N") : "ord-" + referencia);
        var res = await EnviarAsync(req, accessToken, ct);
        var raw = JsonSerializer.Deserialize<OrderResp>(res, OpcionesJson);
        // A success status with no order id throws, because callers need the id to poll or cancel.
        if (string.IsNullOrEmpty(raw?.Id)) throw new InvalidOperationException("Mercado Pago no devolvió el id de la orden.");
        return raw.Id;
    }

    public async Task<Resultado> EstadoCobroAsync(string accessToken, string orderId, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, $"{Base}/v1/orders/{Uri.EscapeDataString(orderId)}");
        var res = await EnviarAsync(req, accessToken, ct);
        var raw = JsonSerializer.Deserialize<OrderResp>(res, OpcionesJson) ?? new OrderResp();
        // A missing status becomes "unknown", which is neither finished nor approved, so a polling
        // caller keeps waiting.
        var estado = (raw.Status ?? "unknown").ToLowerInvariant();
        // Only these five statuses end a charge, and only "processed" counts as approved.
        var terminado = estado is "processed" or "failed" or "canceled" or "expired" or "refunded";
        var aprobado = estado == "processed";
        var pago = raw.Transactions?.Payments?.FirstOrDefault();
        // The first payment's reference_id is preferred over its own id; both may be null.
        var pagoId = pago?.ReferenceId ?? pago?.Id;
        return new Resultado(terminado, aprobado, estado, pagoId);
    }

    public async Task CancelarCobroAsync(string accessToken, string orderId, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, $"{Base}/v1/orders/{Uri.EscapeDataString(orderId)}/cancel");
        req.Headers.TryAddWithoutValidation("X-Idempotency-Key", Guid.NewGuid().ToString("N"));
        // Cancellation carries no body; only a non-success reply surfaces, as
        // MercadoPagoException.
        req.Headers.TryAddWithoutValidation("x-allow-cancelable-status", "at_terminal");
        await EnviarAsync(req, accessToken, ct);
    }

    public async Task SimularAsync(string accessToken, string orderId, bool aprobar, CancellationToken ct = default)
    {
        // The approve and reject events carry "processed" and "failed", which EstadoCobroAsync
        // treats as approved and as finished-not-approved.
        object evento = aprobar
            ? new { status = "processed", type = "credit_card", installments = 1, brand = "visa", status_detail = "accredited" }
            : new { status = "failed", type = "credit_card", installments = 1, brand = "visa", status_detail = "insufficient_amount" };
        var body = JsonSerializer.Serialize(evento, OpcionesJson);
        using var req = new HttpRequestMessage(HttpMethod.Post, $"{Base}/v1/orders/{Uri.EscapeDataString(orderId)}/events")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };
        await EnviarAsync(req, accessToken, ct);
    }

    /// <summary>
    /// Shared send path: it stamps auth and Accept headers on the caller's request, then returns
    /// the body text or throws.
    /// </summary>
    private async Task<string> EnviarAsync(HttpRequestMessage req, string accessToken, CancellationToken ct)
    {
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (!string.IsNullOrWhiteSpace(_integratorId)) req.Headers.TryAddWithoutValidation("x-integrator-id", _integratorId);
        if (!string.IsNullOrWhiteSpace(_platformId)) req.Headers.TryAddWithoutValidation("x-platform-id", _platformId);

        HttpResponseMessage resp;
        // Only HttpRequestException is wrapped with Codigo 0; cancellations and HttpClient
        // timeouts propagate as they are.
        try { resp = await _http.SendAsync(req, ct); }
        catch (HttpRequestException ex) { throw new MercadoPagoException("No se pudo conectar con Mercado Pago. Revisa el internet de la caja. " + ex.Message, ex); }

        var body = await resp.Content.ReadAsStringAsync(ct);
        // A non-2xx reply throws with the HTTP status in Codigo and the body cut to 400 characters
        // for the message.
        if (!resp.IsSuccessStatusCode)
            throw new MercadoPagoException($"Mercado Pago respondió {(int)resp.StatusCode}. {Recortar(body)}", codigo: (int)resp.StatusCode);
        return body;
    }

    /// <summary>
    /// Keeps only letters, digits, '-' and '_', so "Venta #12/A" becomes "Venta12A"; blank or fully
    /// stripped input becomes "pos-" plus 12 hex characters, and the result is capped at 64
    /// characters.
    /// </summary>
    private static string SanitizarRef(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "pos-" + Guid.NewGuid().ToString("N")[..12];
        var limpia = new string(s.Where(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_').ToArray());
        if (limpia.Length == 0) limpia = "pos-" + Guid.NewGuid().ToString("N")[..12];
        return limpia.Length > 64 ? limpia[..64] : limpia;
    }

    /// <summary>
    /// Trims long error bodies to 400 characters plus an ellipsis so the exception message stays
    /// short.
    /// </summary>
    private static string Recortar(string s) => s.Length > 400 ? s[..400] + "…" : s;

    public sealed class Terminal
    {
        public string Id { get; set; } = "";
        [JsonPropertyName("operating_mode")] public string? OperatingMode { get; set; }
        [JsonPropertyName("external_pos_id")] public string? ExternalPosId { get; set; }
        [JsonPropertyName("store_id")] public string? StoreId { get; set; }
    }
    private sealed class TerminalsResp { public Datos? Data { get; set; } public sealed class Datos { public List<Terminal>? Terminals { get; set; } } }
    private sealed class OrderResp
    {
        public string? Id { get; set; }
        public string? Status { get; set; }
        [JsonPropertyName("status_detail")] public string? StatusDetail { get; set; }
        public Trans? Transactions { get; set; }
        public sealed class Trans { public List<Pago>? Payments { get; set; } }
        public sealed class Pago { public string? Id { get; set; }
            public string? Status { get; set; }
            [JsonPropertyName("reference_id")] public string? ReferenceId { get; set; } }
    }
    /// <summary>
    /// Terminado tells a poller to stop; Aprobado is true only for "processed"; PaymentId may be
    /// null.
    /// </summary>
    public sealed record Resultado(bool Terminado, bool Aprobado, string Estado, string? PaymentId);
}

public sealed class MercadoPagoException : Exception
{
    /// <summary>
    /// Codigo is 0 when the connection itself failed and the HTTP status code otherwise.
    /// </summary>
    public MercadoPagoException(string message, Exception? inner = null, int codigo = 0) : base(message, inner) { Codigo = codigo; }
    public int Codigo { get; }
}
