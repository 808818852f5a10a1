/*
 * Exposes the HTTP endpoints under /api/pago-mp that link each cash register ("caja") to a Mercado
 * Pago Point terminal. They cover storing the app credentials, running the OAuth authorization,
 * and charging, polling, cancelling and simulating payments. Credentials, tokens and the webhook
 * and relay secrets are encrypted with SecretBox before being written with MySQL upserts, and are
 * decrypted only when a call needs them. Each terminal operation loads the caja's active row with
 * CargarAsync and gets its access token through TokenValidoAsync, which may refresh the tokens and
 * save them again with GuardarTokensAsync. OAuth state lives only in the static _estados
 * dictionary between /oauth/iniciar and /oauth/callback, so both calls must reach the same process
 * within ten minutes. The webhook checks the signature, records each event once in
 * webhook_mp_eventos and, for order events, queries the result right away.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using Dapper;
using POS.Api.Data;
using POS.Api.Security;
using POS.Api.Services;

namespace POS.Api.Endpoints;

// Pagos MercadoPago Point, OAuth y Bitácora.
public static class PagoMpEndpoints
{
    /// <summary>
    /// Request bodies are bound from JSON by the minimal API. Wherever UsuarioId is null, the
    /// Bitacora entry is recorded as user 0.
    /// </summary>
    public record AppConfigReq(string ClientId, string ClientSecret, string RedirectUri, int? UsuarioId);
    public record ProbarReq(string AccessToken);
    public record ConfigReq(string Caja, string AccessToken, string DeviceId, string? Serie,
        string? Alias, int? UsuarioId);
    public record DeviceReq(string Caja, string DeviceId, string? Serie, string? Alias, int? UsuarioId);
    public record ModoPdvReq(string Caja);
    /// <summary>
    /// Monto must be greater than zero. /cobrar rejects zero or negative amounts before it opens
    /// the database.
    /// </summary>
    public record CobrarReq(string Caja, decimal Monto, string? Referencia);
    public record CancelarReq(string Caja, string IntentId);
    public record SimularReq(string Caja, string IntentId, bool Aprobar);
    public record WebhookSecretReq(string Secret);
    /// <summary>
    /// EventosUrl is nullable here, but /relay-config rejects it when blank. A null Activo is
    /// stored as active (1).
    /// </summary>
    public record RelayConfigReq(string? EventosUrl, string PullToken, bool? Activo);

    // Estados OAuth en curso: state → (caja, expiración).
    private static readonly ConcurrentDictionary<string, (string Caja, DateTime Expira)> _estados = new();

    /// <summary>
    /// Extension method called once at startup to register every route in the group. The _estados
    /// dictionary holds OAuth states keyed by a random state string. Entries are added by
    /// /oauth/iniciar, removed once by /oauth/callback and purged when expired by LimpiarEstados.
    /// Because the dictionary is static and in memory, pending states are lost on restart.
    /// </summary>
    public static void MapPagoMp(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api/pago-mp");

        // Reports only whether the app credentials exist, plus the client id and redirect URI. The
        // client secret is not returned.
        g.MapGet("/app-config", async (Db db) =>
        {
            using var c = await db.OpenAsync();
            // Reads the single config row with id 1 and decrypts its secret.
            var app = await CargarAppAsync(c);
            return app == null
                ? Results.Ok(new { configurado = false })
                : Results.Ok(new { configurado = true, clientId = app.ClientId, redirectUri = app.RedirectUri });
        });

        g.MapPost("/app-config", async (Db db, AppConfigReq r) =>
        {
            // All three fields are required, and a value made only of whitespace counts as
            // missing.
            if (string.IsNullOrWhiteSpace(r.ClientId) || string.IsNullOrWhiteSpace(r.ClientSecret)
                || string.IsNullOrWhiteSpace(r.RedirectUri))
                return Results.BadRequest(new { mensaje = "Faltan datos de la aplicación (Client ID, Client Secret o Redirect URI)." });
            // The secret is trimmed and then encrypted, so only ciphertext reaches the table.
            var secret = SecretBox.Cifrar(r.ClientSecret.Trim());
            using var c = await db.OpenAsync();
            // The app config is a single row pinned to id 1. A second save overwrites the first
            // instead of adding a row.
            await c.ExecuteAsync(@"
                INSERT INTO config_mp_app (id, client_id, client_secret_cifrado, redirect_uri)
                VALUES (1, @ClientId, @secret, @RedirectUri)
                ON DUPLICATE KEY UPDATE client_id=VALUES(client_id),
                    client_secret_cifrado=VALUES(client_secret_cifrado), redirect_uri=VALUES(redirect_uri)",
                new { ClientId = r.ClientId.Trim(), secret, RedirectUri = r.RedirectUri.Trim() });
            // Only the client id is written to the log; the secret is not.
            await Bitacora.RegistrarAsync(c, r.UsuarioId ?? 0, "Configuró app Mercado Pago", $"client {r.ClientId}");
            return Results.Ok(new { exito = true });
        });

        // Inicia el flujo OAuth: devuelve la URL para abrir en el navegador.
        g.MapGet("/oauth/iniciar", async (Db db, MercadoPagoOAuth oauth, string caja) =>
        {
            // The caja comes from the query string and is remembered with the state so the
            // callback knows which register to bind.
            if (string.IsNullOrWhiteSpace(caja))
                return Results.BadRequest(new { mensaje = "Falta la caja." });
            using var c = await db.OpenAsync();
            var app = await CargarAppAsync(c);
            if (app == null)
                return Results.BadRequest(new { mensaje = "Primero captura los datos de la aplicación (Client ID / Secret / Redirect URI)." });
            // Format "N" gives 32 hex characters with no dashes. A new random value is made per
            // request, and the callback uses it to find the caja.
            var state = Guid.NewGuid().ToString("N");
            // The expiry is ten minutes after now in UTC. The callback compares it against
            // DateTime.UtcNow.
            _estados[state] = (caja, DateTime.UtcNow.AddMinutes(10));
            // Expired states are purged only here, each time a new flow starts.
            LimpiarEstados();
            // The client opens this authorization URL in a browser, and Mercado Pago later
            // redirects that browser to /oauth/callback.
            return Results.Ok(new { url = oauth.UrlAutorizacion(app.ClientId, app.RedirectUri, state) });
        });

        // MP redirige aquí tras autorizar. Cambiamos el code y mostramos una página simple.
        g.MapGet("/oauth/callback", async (Db db, MercadoPagoOAuth oauth, string? code, string? state, string? error) =>
        {
            // A browser lands on this route, so every outcome is an HTML page rather than JSON.
            if (!string.IsNullOrEmpty(error))
                return Html($"No se autorizó la conexión ({error}). Puedes cerrar esta ventana.");
            // Because the checks short-circuit, an empty code or state removes nothing. Otherwise
            // TryRemove runs before the expiry test, so the state is consumed even when it has
            // expired, and a second use of the same state fails.
            if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(state)
                || !_estados.TryRemove(state, out var st) || st.Expira < DateTime.UtcNow)
                return Html("El enlace de conexión expiró o no es válido. Vuelve a intentar desde el sistema.");
            using var c = await db.OpenAsync();
            var app = await CargarAppAsync(c);
            if (app == null) return Html("Falta configurar los datos de la aplicación.");
            try
            {
                // Trades the one-time code for tokens using the stored client secret. It passes
                // the same redirect URI that went into the authorization URL.
                var tk = await oauth.IntercambiarCodigoAsync(app.ClientId, app.ClientSecret, code, app.RedirectUri);
                // Tokens are stored under the caja saved with the state, not under any value from
                // this request's query.
                await GuardarTokensAsync(c, st.Caja, tk);
                // This fixed markup needs no encoding, unlike the text passed to Html. The script
                // tries to close the window after 1200 ms.
                return Results.Content(
                    "<!doctype html><meta charset='utf-8'><body style='font-family:sans-serif;padding:2rem;color:#334155;text-align:center'>" +
                    "<h2>✅ Cuenta conectada</h2><p>Ya puedes cerrar esta ventana y elegir tu terminal en el sistema.</p>" +
                    "<script>setTimeout(function(){try{window.close()}catch(e){}},1200)</script></body>", "text/html; charset=utf-8");
            }
            catch (MercadoPagoException ex) { return Html("No se pudo conectar la cuenta: " + ex.Message); }
        });

        // Estado de configuración de una caja
        g.MapGet("/config/{caja}", async (Db db, MercadoPagoPointClient mp, string caja) =>
        {
            using var c = await db.OpenAsync();
            // Example: after OAuth but before a terminal is chosen, the row exists without a
            // device id, so the response is configurado=false and listo=true. With no active row,
            // both values are false.
            var t = await CargarAsync(c, caja);
            return t == null
                ? Results.Ok(new { configurado = false, listo = false, sandbox = mp.Sandbox })
                : Results.Ok(new { configurado = !string.IsNullOrEmpty(t.DeviceId), listo = true,
                        deviceId = t.DeviceId, serie = t.Serie, alias = t.Alias, sandbox = mp.Sandbox });
        });

        // Lista las terminales vinculadas a una cuenta de cobro de Mercado Pago.
        g.MapPost("/terminales", async (MercadoPagoPointClient mp, ProbarReq r) =>
        {
            // This is the manual path. The caller supplies the token, which is trimmed, used once
            // and not stored.
            if (string.IsNullOrWhiteSpace(r.AccessToken))
                return Results.BadRequest(new { mensaje = "Falta el Access Token." });
            try
            {
                var lista = await mp.ListarTerminalesAsync(r.AccessToken.Trim());
                // Only the terminal id and its operating mode are sent back.
                return Results.Ok(lista.Select(t => new { id = t.Id, modo = t.OperatingMode }));
            }
            catch (MercadoPagoException e) { return Results.BadRequest(new { mensaje = e.Message }); }
        });

        // Con la cuenta ya conectada por OAuth, lista sus terminales (renueva el token si hace falta).
        g.MapGet("/terminales/{caja}", async (Db db, MercadoPagoPointClient mp, MercadoPagoOAuth oauth, string caja) =>
        {
            using var c = await db.OpenAsync();
            var t = await CargarAsync(c, caja);
            // Only rows with activo=1 count as connected.
            if (t == null) return Results.BadRequest(new { mensaje = "La caja no tiene cuenta conectada." });
            try
            {
                // This may refresh and save new tokens before listing the terminals.
                var token = await TokenValidoAsync(c, t, oauth);
                var lista = await mp.ListarTerminalesAsync(token);
                return Results.Ok(lista.Select(x => new { id = x.Id, modo = x.OperatingMode }));
            }
            catch (MercadoPagoException ex) { return Results.BadRequest(new { mensaje = ex.Message }); }
        });

        // Manual setup from a pasted access token and device id, with no OAuth involved.
        g.MapPost("/config", async (Db db, ConfigReq r) =>
        {
            if (string.IsNullOrWhiteSpace(r.Caja))
                return Results.BadRequest(new { mensaje = "Falta identificar la caja." });
            if (string.IsNullOrWhiteSpace(r.AccessToken) || string.IsNullOrWhiteSpace(r.DeviceId))
                return Results.BadRequest(new { mensaje = "Falta el Access Token o el id de la terminal." });

            var cifrado = SecretBox.Cifrar(r.AccessToken.Trim());
            using var c = await db.OpenAsync();
            // Upserts by caja. It clears refresh_cifrado and token_expira, so TokenValidoAsync
            // never tries to refresh a manual token and returns it as stored.
            await c.ExecuteAsync(@"
                INSERT INTO terminal_mp (caja, device_id, token_cifrado, refresh_cifrado, token_expira, serie, alias, activo)
                VALUES (@Caja, @DeviceId, @cifrado, NULL, NULL, @Serie, @Alias, 1)
                ON DUPLICATE KEY UPDATE device_id=VALUES(device_id), token_cifrado=VALUES(token_cifrado),
                    refresh_cifrado=NULL, token_expira=NULL, serie=VALUES(serie), alias=VALUES(alias), activo=1",
                new { r.Caja, r.DeviceId, cifrado, r.Serie, r.Alias });
            // The log records the caja and device id, but not the token.
            await Bitacora.RegistrarAsync(c, r.UsuarioId ?? 0, "Configuró terminal MP (manual)", $"caja {r.Caja} · device {r.DeviceId}");
            return Results.Ok(new { exito = true });
        });

        // Actualiza solo la terminal elegida (con la cuenta ya conectada por OAuth).
        g.MapPost("/device", async (Db db, DeviceReq r) =>
        {
            if (string.IsNullOrWhiteSpace(r.Caja) || string.IsNullOrWhiteSpace(r.DeviceId))
                return Results.BadRequest(new { mensaje = "Falta la caja o la terminal." });
            using var c = await db.OpenAsync();
            // Changes only the device fields of an existing active row and leaves the tokens
            // alone. It cannot create the row; OAuth or /config must have created it first.
            var n = await c.ExecuteAsync(@"UPDATE terminal_mp SET device_id=@DeviceId, serie=@Serie, alias=@Alias WHERE caja=@Caja AND activo=1",
                new { r.Caja, r.DeviceId, r.Serie, r.Alias });
            // A count of zero is treated as the caja having no active connected row.
            if (n == 0) return Results.BadRequest(new { mensaje = "La caja no tiene cuenta conectada." });
            await Bitacora.RegistrarAsync(c, r.UsuarioId ?? 0, "Eligió terminal MP", $"caja {r.Caja} · device {r.DeviceId}");
            return Results.Ok(new { exito = true });
        });

        // Pone la terminal en modo PDV (con la cuenta ya conectada por OAuth).
        g.MapPost("/modo-pdv", async (Db db, MercadoPagoPointClient mp, MercadoPagoOAuth oauth, ModoPdvReq r) =>
        {
            using var c = await db.OpenAsync();
            var t = await CargarAsync(c, r.Caja);
            // The null-conditional test covers both a caja with no active row and a row whose
            // terminal has not been chosen yet.
            if (t?.DeviceId == null) return Results.BadRequest(new { mensaje = "La caja no tiene terminal elegida." });
            try
            {
                // The token argument is awaited first, so a failed refresh raises
                // MercadoPagoException and is answered with 400.
                await mp.PonerModoPdvAsync(await TokenValidoAsync(c, t, oauth), t.DeviceId);
                return Results.Ok(new { exito = true });
            }
            catch (MercadoPagoException ex) { return Results.BadRequest(new { mensaje = ex.Message }); }
        });

        g.MapPost("/cobrar", async (Db db, MercadoPagoPointClient mp, MercadoPagoOAuth oauth, CobrarReq r) =>
        {
            // Checked before any database or Mercado Pago call.
            if (r.Monto <= 0) return Results.BadRequest(new { mensaje = "Monto inválido." });
            using var c = await db.OpenAsync();
            var t = await CargarAsync(c, r.Caja);
            if (t?.DeviceId == null) return Results.BadRequest(new { mensaje = "La caja no tiene terminal elegida." });
            try
            {
                // The returned intent id is what the client later passes to /estado, /cancelar and
                // /simular.
                var id = await mp.CrearCobroAsync(await TokenValidoAsync(c, t, oauth), t.DeviceId,
                    r.Monto, r.Referencia);
                return Results.Ok(new { intentId = id });
            }
            catch (MercadoPagoException ex) when (ex.Codigo == 409)
            {
                // The filtered clause is tested first, so only a 409 from Mercado Pago becomes
                // HTTP 409 with this message. Every other code falls through to the next clause as
                // 400.
                return Results.Conflict(new { mensaje =
                    "Hay un cobro en curso en esta terminal. Cancélalo o espera a que termine, e intenta de nuevo." });
            }
            catch (MercadoPagoException ex) { return Results.BadRequest(new { mensaje = ex.Message }); }
        });

        // Polling endpoint the POS calls with the intent id returned by /cobrar.
        g.MapGet("/estado/{caja}/{intentId}", async (Db db, MercadoPagoPointClient mp, MercadoPagoOAuth oauth, string caja, string intentId) =>
        {
            using var c = await db.OpenAsync();
            var t = await CargarAsync(c, caja);
            // Only the token is needed here, so a row without a chosen device is still accepted.
            if (t == null) return Results.BadRequest(new { mensaje = "La caja no tiene terminal configurada." });
            try
            {
                var r = await mp.EstadoCobroAsync(await TokenValidoAsync(c, t, oauth),
                    intentId);
                // Only these four fields of the payment state are passed to the client.
                return Results.Ok(new { estado = r.Estado, terminado = r.Terminado,
                                        aprobado = r.Aprobado, paymentId = r.PaymentId });
            }
            catch (MercadoPagoException ex) { return Results.BadRequest(new { mensaje = ex.Message }); }
        });

        g.MapPost("/cancelar", async (Db db, MercadoPagoPointClient mp, MercadoPagoOAuth oauth, CancelarReq r) =>
        {
            using var c = await db.OpenAsync();
            var t = await CargarAsync(c, r.Caja);
            // Requires a chosen device, although only the token and the intent id are sent to
            // Mercado Pago.
            if (t?.DeviceId == null) return Results.BadRequest(new { mensaje = "La caja no tiene terminal elegida." });
            try
            {
                await mp.CancelarCobroAsync(await TokenValidoAsync(c, t, oauth),
                    r.IntentId);
                return Results.Ok(new { exito = true });
            }
            catch (MercadoPagoException ex) { return Results.BadRequest(new { mensaje = ex.Message }); }
        });

        // Solo en modo prueba (sandbox): aprueba o rechaza un cobro simulado.
        g.MapPost("/simular", async (Db db, MercadoPagoPointClient mp, MercadoPagoOAuth oauth, SimularReq r) =>
        {
            // Checked before opening the database, so simulation is refused outright outside
            // sandbox mode.
            if (!mp.Sandbox)
                return Results.BadRequest(new { mensaje = "Simulación deshabilitada: el sistema no está en modo pruebas." });
            using var c = await db.OpenAsync();
            var t = await CargarAsync(c, r.Caja);
            if (t == null) return Results.BadRequest(new { mensaje = "La caja no tiene terminal configurada." });
            try
            {
                // Aprobar chooses whether the simulated payment ends approved or rejected.
                await mp.SimularAsync(await TokenValidoAsync(c, t, oauth), r.IntentId, r.Aprobar);
                return Results.Ok(new { exito = true });
            }
            catch (MercadoPagoException ex) { return Results.BadRequest(new { mensaje = ex.Message }); }
        });

        // Webhook de Mercado Pago (pago confirmado de punta a punta). Público —MP llama.
        // Lee el cuerpo crudo (necesario para validar la firma antes de parsear).
        g.MapPost("/webhook", async (HttpContext ctx, Db db, MercadoPagoPointClient mp, MercadoPagoOAuth oauth) =>
        {
            // Missing headers become empty strings, so the single check further down rejects them
            // the same way as empty ones.
            var firma = ctx.Request.Headers["x-signature"].FirstOrDefault() ?? "";
            var requestId = ctx.Request.Headers["x-request-id"].FirstOrDefault() ?? "";
            // An id in the query string wins. The body's data.id is used only when the query lacks
            // one.
            string? dataId = ctx.Request.Query["data.id"].FirstOrDefault();
            string raw;
            // Disposing the StreamReader also disposes the request body stream, so the body can be
            // read only this once.
            using (var sr = new StreamReader(ctx.Request.Body)) raw = await sr.ReadToEndAsync();
            string? tipo = null;
            if (!string.IsNullOrWhiteSpace(raw))
            {
                try
                {
                    // tipo stays null when the body is empty, is not JSON, or has no "type"
                    // property.
                    using var doc = JsonDocument.Parse(raw);
                    var root = doc.RootElement;
                    if (root.TryGetProperty("type", out var tp)) tipo = tp.GetString();
                    // Numeric ids keep their raw JSON text, so 123 becomes "123". String ids are
                    // taken without their quotes.
                    if (string.IsNullOrEmpty(dataId) && root.TryGetProperty("data", out var dd)
                        && dd.ValueKind == JsonValueKind.Object && dd.TryGetProperty("id", out var did))
                        dataId = did.ValueKind == JsonValueKind.String ? did.GetString()! : did.GetRawText();
                }
                catch { /* cuerpo que no es JSON: se ignora */ }
            }

            // The signature, the data id and the request id are all needed by FirmaMp.Valida, so
            // missing any of them gives 400.
            if (string.IsNullOrEmpty(firma) || string.IsNullOrEmpty(dataId) || string.IsNullOrEmpty(requestId))
                return Results.BadRequest();

            using var c = await db.OpenAsync();
            var secreto = await CargarWebhookSecretAsync(c);
            // Answers 200 without processing the event, so the delivery counts as accepted even
            // though nothing is recorded.
            if (string.IsNullOrEmpty(secreto))
                return Results.Ok(); // aún no se configura el secreto: se ignora (configúralo para recibir)
            // A wrong signature gives 401 before anything is written.
            if (!FirmaMp.Valida(secreto, dataId, requestId, firma))
                return Results.Unauthorized();

            // Example: type "order" with id "ABC" gives "order:ABC". A null type interpolates as
            // empty and gives ":ABC".
            var clave = $"{tipo}:{dataId}";
            try
            {
                // n is 0 when INSERT IGNORE skipped the row, for example on a repeated delivery
                // with an existing clave. That skips the lookup below.
                var n = await c.ExecuteAsync(
                    "INSERT IGNORE INTO webhook_mp_eventos (clave, tipo, data_id) VALUES (@clave, @tipo, @dataId)",
                    new { clave, tipo, dataId });
                // Proactivo en cobros de Point: al ser nuevo, consulto la orden y registro el resultado de inmediato
                // (no espero a que el POS nos pregunte por primera vez).
                if (n > 0 && (tipo?.Contains("order", StringComparison.OrdinalIgnoreCase) ?? false))
                {
                    // The webhook body does not identify the caja, so the first active row that
                    // has a token, ordered by caja, supplies the credentials.
                    var t = await PrimerTerminalAsync(c);
                    if (t != null)
                        try
                        {
                            // The event's data id is passed as the intent id to read the order
                            // state, which is then stored against this event's key.
                            var r = await mp.EstadoCobroAsync(await TokenValidoAsync(c, t, oauth), dataId);
                            await c.ExecuteAsync("UPDATE webhook_mp_eventos SET estado=@e WHERE clave=@clave",
                                new { e = r.Estado, clave });
                        }
                        catch { /* si falla la consulta, el POS lo verá por petición */ }
                }
            }
            catch { /* recibido y validado aunque falle registrarlo */ }
            // Reached after a valid signature even if recording or the order lookup threw, so
            // Mercado Pago always gets 200 here.
            return Results.Ok();
        });

        // Configuración del secreto de firma del webhook.
        g.MapGet("/webhook-config", async (Db db) =>
        {
            using var c = await db.OpenAsync();
            // Reports only whether the row exists. The secret itself is never read back out.
            var n = await c.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM config_mp_webhook WHERE id=1");
            return Results.Ok(new { configurado = n > 0 });
        });
        g.MapPost("/webhook-config", async (Db db, WebhookSecretReq r) =>
        {
            if (string.IsNullOrWhiteSpace(r.Secret))
                return Results.BadRequest(new { mensaje = "Falta el secreto de firma del webhook." });
            using var c = await db.OpenAsync();
            // The secret is trimmed and encrypted, and it is kept in the single row with id 1.
            var cif = SecretBox.Cifrar(r.Secret.Trim());
            // actualizado is set explicitly only in the update branch.
            await c.ExecuteAsync(@"INSERT INTO config_mp_webhook (id, secret_cifrado) VALUES (1, @cif)
                                   ON DUPLICATE KEY UPDATE secret_cifrado=VALUES(secret_cifrado), actualizado=UTC_TIMESTAMP()",
                new { cif });
            return Results.Ok(new { exito = true });
        });

        // Configuración del relay de salida (para recibir webhooks sin abrir puertos desde el local).
        g.MapGet("/relay-config", async (Db db) =>
        {
            using var c = await db.OpenAsync();
            // cursor is a reserved word in MySQL, so it is quoted with backticks both as a column
            // and as an alias.
            var r = await c.QueryFirstOrDefaultAsync<RelayRow>(
                "SELECT eventos_url AS EventosUrl, activo AS Activo, `cursor` AS `Cursor` FROM config_mp_relay WHERE id=1");
            // activo is true only when the column equals 1, and the cursor reads 0 when no row
            // exists. The pull token is never returned.
            return Results.Ok(new { configurado = r != null, activo = r?.Activo == 1, eventosUrl = r?.EventosUrl,
                cursor = r?.Cursor ?? 0 });
        });
        g.MapPost("/relay-config", async (Db db, RelayConfigReq r) =>
        {
            if (string.IsNullOrWhiteSpace(r.EventosUrl) || string.IsNullOrWhiteSpace(r.PullToken))
                return Results.BadRequest(new { mensaje = "Falta la URL de eventos o el pull token del relay." });
            using var c = await db.OpenAsync();
            var cif = SecretBox.Cifrar(r.PullToken.Trim());
            // Single row with id 1. A null Activo is stored as 1, otherwise the bool becomes 1 or
            // 0.
            await c.ExecuteAsync(@"INSERT INTO config_mp_relay (id, eventos_url, pull_cifrado, activo) VALUES (1, @url, @cif, @act)
                                   ON DUPLICATE KEY UPDATE eventos_url=VALUES(eventos_url), pull_cifrado=VALUES(pull_cifrado),
                                       activo=VALUES(activo), actualizado=UTC_TIMESTAMP()",
                new { url = r.EventosUrl.Trim(), cif, act = (r.Activo ?? true) ? 1 : 0 });
            return Results.Ok(new { exito = true });
        });
    }

    // El webhook no trae caja: se usa la primera terminal configurada para consultar la orden (credenciales).
    private static async Task<TerminalRow?> PrimerTerminalAsync(System.Data.IDbConnection c) =>
        await c.QueryFirstOrDefaultAsync<TerminalRow>(
            @"SELECT caja AS Caja, device_id AS DeviceId, token_cifrado AS TokenCifrado,
                     refresh_cifrado AS RefreshCifrado, token_expira AS TokenExpira,
                     serie AS Serie, alias AS Alias
              FROM terminal_mp WHERE activo=1 AND token_cifrado IS NOT NULL ORDER BY caja LIMIT 1");

    // ---------- helpers ----------

    private static async Task<string?> CargarWebhookSecretAsync(System.Data.IDbConnection c)
    {
        // The row id 1 holds the encrypted webhook signing secret.
        var cif = await c.QueryFirstOrDefaultAsync<byte[]>("SELECT secret_cifrado FROM config_mp_webhook WHERE id=1");
        // A missing row or an empty value yields null, which the webhook treats as not configured.
        if (cif == null || cif.Length == 0) return null;
        // A secret that cannot be decrypted also yields null, so the webhook ignores events
        // instead of throwing.
        try { return SecretBox.Descifrar(cif); } catch { return null; }
    }

    /// <summary>
    /// Returns null when the caja has no row with activo=1. Column aliases map the snake_case
    /// columns to TerminalRow properties.
    /// </summary>
    private static async Task<TerminalRow?> CargarAsync(System.Data.IDbConnection c, string caja) =>
        await c.QueryFirstOrDefaultAsync<TerminalRow>(
            @"SELECT caja AS Caja, device_id AS DeviceId, token_cifrado AS TokenCifrado,
                     refresh_cifrado AS RefreshCifrado, token_expira AS TokenExpira,
                     serie AS Serie, alias AS Alias
              FROM terminal_mp WHERE caja=@caja AND activo=1", new { caja });

    private static async Task<AppCfg?> CargarAppAsync(System.Data.IDbConnection c)
    {
        // The secret column is aliased to Secret to match AppRow.
        var r = await c.QueryFirstOrDefaultAsync<AppRow>(
            "SELECT client_id AS ClientId, client_secret_cifrado AS Secret, redirect_uri AS RedirectUri FROM config_mp_app WHERE id=1");
        // Returns null when no row exists. Otherwise the secret is decrypted right away, so
        // callers receive it as plain text.
        return r == null ? null : new AppCfg(r.ClientId, SecretBox.Descifrar(r.Secret), r.RedirectUri);
    }

    // Devuelve un access token vigente; lo renueva con el refresh token si está por expirar.
    private static async Task<string> TokenValidoAsync(System.Data.IDbConnection c, TerminalRow t, MercadoPagoOAuth oauth)
    {
        // A refresh happens only when an expiry and a non-empty refresh token are both stored and
        // now is five minutes or less before the expiry. Example: with expiry 12:00 UTC, a call at
        // 11:56 refreshes and a call at 11:54 uses the stored token. Manual tokens have a null
        // expiry and are never refreshed.
        if (t.TokenExpira is { } exp && t.RefreshCifrado is { Length: > 0 } rc
            && DateTime.UtcNow >= exp.AddMinutes(-5))
        {
            // This throws MercadoPagoException, so the endpoints' existing catch clauses turn it
            // into a 400 response.
            var app = await CargarAppAsync(c)
                ?? throw new MercadoPagoException("Faltan los datos de la aplicación para renovar el token.");
            var nuevos = await oauth.RefrescarAsync(app.ClientId, app.ClientSecret, SecretBox.Descifrar(rc));
            // New tokens are saved before returning, so later requests read them. The t object
            // passed in keeps the old values.
            await GuardarTokensAsync(c, t.Caja, nuevos);
            return nuevos.AccessToken;
        }
        // The stored token is decrypted on every call; it is not cached.
        return SecretBox.Descifrar(t.TokenCifrado);
    }

    // Guarda (inserta o actualiza) los tokens de una caja, cifrados en reposo.
    private static async Task GuardarTokensAsync(System.Data.IDbConnection c, string caja, MercadoPagoOAuth.Tokens tk)
    {
        var cifrado = SecretBox.Cifrar(tk.AccessToken);
        // A null refresh token is stored as NULL, which stops TokenValidoAsync from refreshing
        // later.
        var refresh = tk.RefreshToken == null ? null : SecretBox.Cifrar(tk.RefreshToken);
        // On update, device_id, serie and alias are left as they are, so reconnecting the account
        // keeps the chosen terminal. A first insert creates the row without a device.
        await c.ExecuteAsync(@"
            INSERT INTO terminal_mp (caja, token_cifrado, refresh_cifrado, token_expira, mp_user_id, activo)
            VALUES (@caja, @tok, @refr, @exp, @uid, 1)
            ON DUPLICATE KEY UPDATE token_cifrado=VALUES(token_cifrado),
                refresh_cifrado=VALUES(refresh_cifrado), token_expira=VALUES(token_expira),
                mp_user_id=VALUES(mp_user_id), activo=1",
            new { caja, tok = cifrado, refr = refresh, exp = tk.Expira, uid = tk.UserId });
    }

    // Quita estados de OAuth ya vencidos (10 min). Evita que el diccionario crezca sin fin.
    private static void LimpiarEstados()
    {
        var ahora = DateTime.UtcNow;
        // A ConcurrentDictionary can be enumerated while entries are removed, so TryRemove inside
        // the loop does not throw.
        foreach (var kv in _estados)
            if (kv.Value.Expira < ahora) _estados.TryRemove(kv.Key, out _);
    }

    /// <summary>
    /// The message is HTML-encoded because it can carry the error from the query string or an
    /// exception's text.
    /// </summary>
    private static IResult Html(string mensaje) => Results.Content(
        $"<!doctype html><meta charset='utf-8'><body style='font-family:sans-serif;padding:2rem;color:#334155'>" +
        $"<h2>Mercado Pago</h2><p>{System.Net.WebUtility.HtmlEncode(mensaje)}</p></body>", "text/html; charset=utf-8");

    /// <summary>
    /// Shape that Dapper fills from the aliased terminal_mp columns in CargarAsync and
    /// PrimerTerminalAsync.
    /// </summary>
    private sealed class TerminalRow
    {
        public string Caja { get; set; } = "";
        public string? DeviceId { get; set; }
        /// <summary>
        /// Defaults to an empty array instead of null when the column is missing.
        /// </summary>
        public byte[] TokenCifrado { get; set; } = [];
        public byte[]? RefreshCifrado { get; set; }
        public DateTime? TokenExpira { get; set; }
        public string? Serie { get; set; }
        public string? Alias { get; set; }
    }

    /// <summary>
    /// App configuration with the client secret already decrypted by CargarAppAsync.
    /// </summary>
    private sealed record AppCfg(string ClientId, string ClientSecret, string RedirectUri);

    /// <summary>
    /// Raw config_mp_app row with the secret still encrypted.
    /// </summary>
    private sealed class AppRow
    {
        public string ClientId { get; set; } = "";
        public byte[] Secret { get; set; } = [];
        public string RedirectUri { get; set; } = "";
    }

    /// <summary>
    /// Row read by GET /relay-config. Activo holds the stored 0 or 1, and Cursor is returned as is.
    /// </summary>
    private sealed class RelayRow
    {
        public string EventosUrl { get; set; } = "";
        public int Activo { get; set; }
        public long Cursor { get; set; }
    }
}
