/*
 * Registers the HTTP endpoints for store configuration: registers (cajas), business data, the
 * business logo and its brand summary, and SMTP mail settings. Each handler opens its own
 * connection from Db, runs its SQL through Dapper and wraps the result in an IResult. Business,
 * logo and SMTP data each live in a single row with id 1, written with INSERT … ON DUPLICATE KEY
 * UPDATE so the first save creates that row. Logo uploads are gated by the license from
 * LicenciaServicio and checked for size and byte signature through TipoImagen, and the brand
 * endpoint derives a version number from the logo's save time.
 */
using Dapper;
using POS.Api.Data;
using POS.Api.Services;

namespace POS.Api.Endpoints;

public static class ConfigEndpoints
{
    /// <summary>
    /// Extension method that wires every route; the group below shares the /api/cajas prefix,
    /// giving /api/cajas/todas, POST /api/cajas/ and PUT /api/cajas/{id}.
    /// </summary>
    public static void MapConfig(this IEndpointRouteBuilder app)
    {
        // Cajas disponibles (las activas).
        app.MapGet("/api/cajas", async (Db db) =>
        {
            using var c = await db.OpenAsync();
            var rows = await c.QueryAsync("SELECT id, nombre FROM cajas WHERE activa=1 ORDER BY nombre");
            return Results.Ok(rows);
        });

        // Administración de cajas: todas (incluso inactivas) + alta y edición.
        var g = app.MapGroup("/api/cajas");
        g.MapGet("/todas", async (Db db) =>
        {
            using var c = await db.OpenAsync();
            return Results.Ok(await c.QueryAsync("SELECT id, nombre, activa FROM cajas ORDER BY nombre"));
        });
        g.MapPost("/", async (Db db, CajaReq r) =>
        {
            using var c = await db.OpenAsync();
            // The duplicate check has no activa filter, so a name held by an inactive register
            // also yields 409 before any insert.
            var existentes = await c.ExecuteScalarAsync<long>(
                "SELECT COUNT(*) FROM cajas WHERE nombre=@Nombre", r);
            if (existentes > 0) return Results.Conflict(new { mensaje = "Ya existe una caja con ese nombre." });
            // The insert and LAST_INSERT_ID run as one command on the same connection, so the
            // scalar is the new row's id; activa is left to the column default.
            var id = await c.ExecuteScalarAsync<long>(
                "INSERT INTO cajas (nombre) VALUES (@Nombre); SELECT LAST_INSERT_ID();", r);
            return Results.Ok(new { id });
        });
        g.MapPut("/{id:int}", async (Db db, int id, CajaReq r) =>
        {
            using var c = await db.OpenAsync();
            // Both name and active flag are overwritten from the body, while the row is chosen by
            // the route id.
            await c.ExecuteAsync("UPDATE cajas SET nombre=@Nombre, activa=@Activa WHERE id=@id",
                new { id, r.Nombre, r.Activa });
            return Results.Ok();
        });

        // Datos del negocio.
        app.MapGet("/api/negocio", async (Db db) =>
        {
            using var c = await db.OpenAsync();
            // When no row with id 1 exists yet, a placeholder object with the same fields is
            // returned, so the client always gets a business shape.
            var row = await c.QueryFirstOrDefaultAsync("SELECT * FROM negocio WHERE id=1");
            return Results.Ok(row ?? new { id = 1, nombre = "Mi Negocio", direccion = (string?)null,
                telefono = (string?)null, rfc = (string?)null });
        });

        app.MapPut("/api/negocio", async (Db db, NegocioReq r) =>
        {
            using var c = await db.OpenAsync();
            // UsaVentas and UsaFonda default to true in NegocioReq when the body omits them, so
            // such a save turns both on.
            await c.ExecuteAsync(@"INSERT INTO negocio (id, nombre, direccion, telefono, rfc, usa_ventas, usa_fonda)
                  VALUES (1, @Nombre, @Direccion, @Telefono, @Rfc, @UsaVentas, @UsaFonda)
                  ON DUPLICATE KEY UPDATE nombre=@Nombre, direccion=@Direccion, telefono=@Telefono, rfc=@Rfc,
                                          usa_ventas=@UsaVentas, usa_fonda=@UsaFonda", r);
            return Results.Ok();
        });

        // Marca del negocio (nombre + bandera de tiene-logo).
        app.MapGet("/api/negocio/marca", async (Db db) =>
        {
            try
            {
                using var c = await db.OpenAsync();
                // Two scalar subqueries inside one SELECT always yield exactly one row, with a
                // null column for whichever table has no id 1 row.
                var row = await c.QueryFirstOrDefaultAsync(
                    @"SELECT (SELECT nombre FROM negocio WHERE id = 1) AS nombre,
                             (SELECT actualizado FROM negocio_logo WHERE id = 1) AS actualizado");
                // Missing business data becomes an empty name rather than null.
                string nombre = row?.nombre ?? "";
                // Each value comes from its own subquery, so a logo saved before the business data
                // still counts; actualizado is null only when no logo row exists, and that null
                // alone drives tieneLogo.
                var actualizado = (DateTime?)row?.actualizado;
                // version is the tick count of actualizado, which is set to NOW() on every logo
                // save, so each upload gives a new number and no logo gives 0.
                return Results.Ok(new
                {
                    nombre,
                    tieneLogo = actualizado != null,
                    version = actualizado?.Ticks ?? 0   // cambia con el logo → fuerza recarga
                });
            }
            catch (Exception ex)
            {
                // Any failure, such as an unreachable database, still answers 200 with an empty
                // brand instead of an error.
                Logs.Omitido("Marca del negocio", ex);
                return Results.Ok(new { nombre = "", tieneLogo = false, version = 0L });
            }
        });

        // Logo (bytes). Con Cache-Control no-cache: el navegador siempre revalida.
        app.MapGet("/api/negocio/logo", async (Db db, HttpContext ctx) =>
        {
            try
            {
                using var c = await db.OpenAsync();
                var row = await c.QueryFirstOrDefaultAsync("SELECT imagen, tipo FROM negocio_logo WHERE id = 1");
                // The pattern match requires imagen to be a non-empty byte array; a missing row,
                // another type or zero bytes all answer 404.
                if (row is null || row.imagen is not byte[] img || img.Length == 0)
                    return Results.NotFound();
                ctx.Response.Headers.CacheControl = "no-cache";
                // tipo is the MIME string that TipoImagen chose when the logo was saved.
                return Results.File(img, (string)row.tipo);
            }
            catch (Exception ex)
            {
                Logs.Omitido("Logo del negocio", ex);
                return Results.NotFound();
            }
        });

        // Guardar el logo (solo con licencia pagada).
        app.MapPut("/api/negocio/logo", async (Db db, LicenciaServicio lic, LogoReq r) =>
        {
            LicenciaServicio.Estado est;
            // A failure reading the license answers 503, kept separate from the 403 for an unpaid
            // license so the client can retry.
            try { est = await lic.EstadoAsync(); }
            catch (Exception ex)
            {
                Logs.Error("Logo: no se pudo leer la licencia", ex);
                return Results.Json(new { mensaje = "No se pudo verificar la licencia. Intenta de nuevo." }, statusCode: 503);
            }
            if (!LicenciaPagada(est.Tipo))
                return Results.Json(new { mensaje = "El logo propio se activa al comprar tu licencia (anual o perpetua)." }, statusCode: 403);

            // A null Imagen becomes empty text, which decodes to zero bytes and is rejected as
            // empty below.
            var txt = r.Imagen ?? "";
            int coma = txt.IndexOf(',');
            // A data URL such as "data:image/png;base64,AAAA" keeps only the part after the first
            // comma; text without the data: prefix is decoded whole.
            if (txt.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && coma > 0) txt = txt[(coma + 1)..];
            byte[] img;
            try { img = Convert.FromBase64String(txt); }
            catch { return Results.BadRequest(new { mensaje = "La imagen no es válida." }); }
            if (img.Length == 0) return Results.BadRequest(new { mensaje = "La imagen está vacía." });
            // The limit is checked on decoded bytes, not on the longer base64 text: 512 × 1024 =
            // 524288 bytes.
            if (img.Length > 512 * 1024)
                return Results.BadRequest(new { mensaje = "La imagen pesa más de 512 KB. Usa una más chica." });
            // The MIME type comes from the bytes themselves, never from the data: prefix the
            // client sent.
            var tipo = TipoImagen(img);
            if (tipo == null)
                return Results.BadRequest(new { mensaje = "Usa una imagen PNG, JPG o WEBP." });

            using var c = await db.OpenAsync();
            // Refreshing actualizado here is what changes the version reported by
            // /api/negocio/marca.
            await c.ExecuteAsync(@"INSERT INTO negocio_logo (id, imagen, tipo, actualizado) VALUES (1, @img, @tipo, NOW())
                  ON DUPLICATE KEY UPDATE imagen=@img, tipo=@tipo, actualizado=NOW()", new { img, tipo });
            // Size uses integer division, so 300000 bytes logs as 292 KB.
            Logs.Info($"Logo del negocio actualizado ({img.Length / 1024} KB, {tipo}).");
            return Results.Ok(new { ok = true });
        });

        app.MapDelete("/api/negocio/logo", async (Db db) =>
        {
            using var c = await db.OpenAsync();
            // With the row gone, the brand endpoint reports tieneLogo false and version 0, and the
            // logo GET answers 404.
            await c.ExecuteAsync("DELETE FROM negocio_logo WHERE id = 1");
            return Results.Ok(new { ok = true });
        });

        // Configuración de correo (SMTP).
        app.MapGet("/api/config/smtp", async (Db db) =>
        {
            using var c = await db.OpenAsync();
            var row = await c.QueryFirstOrDefaultAsync(
                "SELECT activo, host, puerto, usuario, clave, para FROM config_smtp WHERE id=1");
            // Without a saved row the form gets empty values and port 587.
            if (row == null) return Results.Ok(new
            {
                activo = false, host = "", puerto = 587, usuario = "", para = "", tieneClave = false
            });
            // The stored password is never sent back; tieneClave only reports whether a non-blank
            // one exists.
            return Results.Ok(new
            {
                activo  = Convert.ToInt32(row.activo) == 1,
                host    = (string)(row.host ?? ""),
                puerto  = Convert.ToInt32(row.puerto),
                usuario = (string)(row.usuario ?? ""),
                para    = (string)(row.para ?? ""),
                tieneClave = !string.IsNullOrWhiteSpace((string?)row.clave)
            });
        });

        app.MapPut("/api/config/smtp", async (Db db, SmtpReq r) =>
        {
            using var c = await db.OpenAsync();
            // On a first insert without a password, the clave column is left to its default.
            if (string.IsNullOrEmpty(r.Clave))   // sin clave nueva → conserva la guardada
                await c.ExecuteAsync(@"INSERT INTO config_smtp (id, activo, host, puerto, usuario, para)
                      VALUES (1, @Activo, @Host, @Puerto, @Usuario, @Para)
                      ON DUPLICATE KEY UPDATE activo=@Activo, host=@Host, puerto=@Puerto,
                                              usuario=@Usuario, para=@Para", r);
            else
                await c.ExecuteAsync(@"INSERT INTO config_smtp (id, activo, host, puerto, usuario, clave, para)
                      VALUES (1, @Activo, @Host, @Puerto, @Usuario, @Clave, @Para)
                      ON DUPLICATE KEY UPDATE activo=@Activo, host=@Host, puerto=@Puerto,
                                              usuario=@Usuario, clave=@Clave, para=@Para", r);
            return Results.Ok();
        });

        // Probar el correo.
        app.MapPost("/api/config/smtp/probar", async (Db db) =>
        {
            // A failed test answers 400 but carries the same ok and mensaje fields as success.
            var (ok, msg) = await CorreoService.ProbarAsync(db);
            return ok ? Results.Ok(new { ok, mensaje = msg }) : Results.BadRequest(new { ok, mensaje = msg });
        });
    }

    // El logo propio requiere licencia comprada (anual o perpetua).
    internal static bool LicenciaPagada(string? tipo) =>
        string.Equals(tipo, "anual", StringComparison.OrdinalIgnoreCase)
        || string.Equals(tipo, "perpetua", StringComparison.OrdinalIgnoreCase);

    // Tipo MIME por firma de bytes (PNG/JPEG/WEBP). null si no es una imagen soportada.
    internal static string? TipoImagen(byte[] b)
    {
        // Each length guard keeps the indexes in range; the image type is decided by the order of
        // the checks and the first one that matches.
        if (b.Length >= 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return "image/png";
        if (b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return "image/jpeg";
        // The WEBP test compares bytes 0 to 3 and 8 to 11, skipping bytes 4 to 7.
        if (b.Length >= 12 && b[0] == 0x52 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x46
            && b[8] == 0x57 && b[9] == 0x45 && b[10] == 0x42 && b[11] == 0x50) return "image/webp";
        return null;
    }

    /// <summary>
    /// Request records bound from the JSON body of the POST and PUT handlers above.
    /// </summary>
    public record CajaReq(string Nombre, bool Activa);
    public record NegocioReq(string Nombre, string? Direccion, string? Telefono, string? Rfc,
                             bool UsaVentas = true, bool UsaFonda = true);
    public record LogoReq(string? Imagen);   // base64 (con o sin prefijo data:)
    public record SmtpReq(bool Activo, string? Host, int Puerto,
                          string? Usuario, string? Clave, string? Para);
}
