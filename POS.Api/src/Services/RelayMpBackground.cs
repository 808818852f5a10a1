/*
 * Polls an external relay for Mercado Pago events from a hosted loop that waits 15 seconds, then
 * runs one pass every 5 seconds. Each pass opens its own DI scope and connection, reads the relay
 * row and decrypts the pull token, the webhook signing secret and one terminal access token with
 * SecretBox. It then requests the events after the stored cursor. Each event must pass FirmaMp
 * before it is recorded in webhook_mp_eventos; order events are then re-queried through
 * MercadoPagoPointClient and the live status is stored. The config_mp_relay cursor and the events
 * table are the only state kept between passes.
 */
using System.Text.Json;
using Dapper;
using POS.Api.Data;
using POS.Api.Security;

namespace POS.Api.Services;

/// Cada pocos segundos jala del relay los eventos de Mercado Pago y aplica cada uno
/// (verificar firma por evento y, si es un cobro, re-consultar la orden viva).
/// El cursor `desde` de config_mp_relay avanza solo tras un pull exitoso: la
/// dedupe (UNIQUE) absorbe cualquier repeticion. Si el relay cae, no pasa nada.
public sealed class RelayMpBackground : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly IHttpClientFactory _http;

    public RelayMpBackground(IServiceScopeFactory scopes, IHttpClientFactory http)
    {
        _scopes = scopes;
        _http = http;
    }

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        // Cancellation during the start delay ends the service without any pull.
        try { await Task.Delay(TimeSpan.FromSeconds(15), stop); } catch { return; }
        while (!stop.IsCancellationRequested)
        {
            // Any exception in a pass is swallowed, so the next pass still runs after the 5-second
            // wait.
            try { await JalarSeguro(stop); } catch { /* nunca caer */ }
            try { await Task.Delay(TimeSpan.FromSeconds(5), stop); }
            catch { break; }
        }
    }

    private async Task JalarSeguro(CancellationToken stop)
    {
        // A new scope per pass resolves Db and the client fresh, and both are released when the
        // pass ends.
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<Db>();
        var mp = scope.ServiceProvider.GetRequiredService<MercadoPagoPointClient>();
        using var c = await db.OpenAsync();

        var cfg = await c.QueryFirstOrDefaultAsync<Cfg>("SELECT eventos_url AS EventosUrl, pull_cifrado AS PullCifrado, `cursor` AS `Cursor`, activo AS Activo FROM config_mp_relay WHERE id=1");
        // A missing row, an inactive relay or an empty URL ends the pass quietly, and the same
        // happens when the pull token fails to decrypt or is blank.
        if (cfg == null || cfg.Activo != 1 || string.IsNullOrWhiteSpace(cfg.EventosUrl)) return;
        string pull;
        try { pull = SecretBox.Descifrar(cfg.PullCifrado); } catch { return; }
        if (string.IsNullOrWhiteSpace(pull)) return;

        // Secreto de firma + token de alguna caja (para re-consultar el cobro vivo).
        var secCif = await c.QueryFirstOrDefaultAsync<byte[]>("SELECT secret_cifrado FROM config_mp_webhook WHERE id=1");
        string? secreto = null;
        if (secCif is { Length: > 0 }) try { secreto = SecretBox.Descifrar(secCif); } catch { }
        // Without the signing secret no event can be verified, so the pass stops before pulling
        // anything.
        if (string.IsNullOrEmpty(secreto)) return;
        // The token comes from the active terminal with the lowest caja; if none exists, events
        // are still recorded but orders are not re-queried.
        var tokCif = await c.QueryFirstOrDefaultAsync<byte[]>("SELECT token_cifrado FROM terminal_mp WHERE activo=1 AND token_cifrado IS NOT NULL ORDER BY caja LIMIT 1");
        string? token = null;
        if (tokCif is { Length: > 0 }) try { token = SecretBox.Descifrar(tokCif); } catch { }

        var cli = _http.CreateClient();
        cli.Timeout = TimeSpan.FromSeconds(15);
        // The cursor is appended as "desde", so a cursor of 120 requests the events after 120.
        using var req = new HttpRequestMessage(HttpMethod.Get, $"{cfg.EventosUrl}?desde={cfg.Cursor}");
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", pull);
        HttpResponseMessage resp;
        // Network errors and non-2xx replies leave the cursor unchanged, so the same range is
        // requested again next pass.
        try { resp = await cli.SendAsync(req, stop); } catch { return; }
        using var _ = resp;
        if (!resp.IsSuccessStatusCode) return;
        var body = await resp.Content.ReadAsStringAsync(stop);

        // The cursor starts as the stored value and moves only if the reply carries an integer
        // "ultimo".
        long ultimo = cfg.Cursor;
        using var doc = JsonDocument.Parse(body);
        var raiz = doc.RootElement;
        if (raiz.TryGetProperty("ultimo", out var u) && u.TryGetInt64(out var uv)) ultimo = uv;
        if (raiz.TryGetProperty("eventos", out var evs) && evs.ValueKind == JsonValueKind.Array)
        {
            foreach (var ev in evs.EnumerateArray())
            {
                string? dataId = Prop(ev, "data_id");
                string? xReq = Prop(ev, "x_request_id");
                string? sig = Prop(ev, "x_signature");
                string? tipo = Prop(ev, "tipo");
                // Unsigned events and events without data_id are skipped, but the cursor still
                // advances past them.
                if (string.IsNullOrEmpty(dataId) || !FirmaMp.Valida(secreto, dataId, xReq, sig)) continue;
                string clave = tipo + ":" + dataId;
                // INSERT IGNORE affects 0 rows when clave already exists, so a repeated event is
                // dropped. An event of type "order" with data_id "A1" gives clave "order:A1"; a
                // null tipo gives ":A1".
                int ins = await c.ExecuteAsync("INSERT IGNORE INTO webhook_mp_eventos (clave, tipo, data_id) VALUES (@clave, @tipo, @dataId)", new { clave, tipo, dataId });
                if (ins <= 0) continue;
                // Only types containing "order" (any case) are re-queried, and only when a
                // terminal token was found.
                if (tipo?.Contains("order", StringComparison.OrdinalIgnoreCase) == true && token != null)
                {
                    try
                    {
                        var r = await mp.EstadoCobroAsync(token, dataId, stop);
                        await c.ExecuteAsync("UPDATE webhook_mp_eventos SET estado=@e WHERE clave=@clave", new { e = r.Estado, clave });
                    }
                    catch
                    {
                        // Siguiente vuelta: se quita el evento y el cursor no avanza, así el relay lo vuelve a mandar.
                        await c.ExecuteAsync("DELETE FROM webhook_mp_eventos WHERE clave=@clave", new { clave });
                        ultimo = cfg.Cursor;
                    }
                }
            }
        }
        // The cursor only moves forward; a lower "ultimo" or a reset after a failed re-query
        // leaves it as it was.
        if (ultimo > cfg.Cursor)
            await c.ExecuteAsync("UPDATE config_mp_relay SET `cursor`=@u WHERE id=1", new { u = ultimo });
    }

    /// <summary>
    /// Returns null when the property is missing or is not a JSON string.
    /// </summary>
    private static string? Prop(JsonElement e, string nombre) =>
        e.TryGetProperty(nombre, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private sealed class Cfg
    {
        public string EventosUrl { get; set; } = "";
        public byte[] PullCifrado { get; set; } = Array.Empty<byte>();
        public long Cursor { get; set; }
        public int Activo { get; set; }
    }
}
