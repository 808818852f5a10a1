/*
 * Saves a problem report posted from the till in reportes_bug and then tries to email it, and
 * lists recent reports. The POST handler inserts first and takes the new row id as the folio, then
 * builds an HTML mail only when mail settings are usable. Any mail failure is swallowed, so the
 * caller still gets ok with correo=false. Every user-supplied value placed into the mail goes
 * through Html.
 */
using Dapper;
using Microsoft.AspNetCore.Http.HttpResults;
using POS.Api.Data;
using POS.Api.Services;

namespace POS.Api.Endpoints;

/// <summary>Reporte de problema desde la caja: se guarda en la base y, si hay correo configurado, se envía por correo.</summary>
public static class SoporteEndpoints
{
    public static void MapSoporte(this WebApplication app)
    {
        var g = app.MapGroup("/api/soporte");

        g.MapPost("/enviar", async (Db db, ReporteBugReq req) =>
        {
            if (string.IsNullOrWhiteSpace(req.Descripcion)) return Results.BadRequest(new { error = "Describe qué pasó." });
            var version = LicenciaServicio.VersionApp();

            // LAST_INSERT_ID is per connection, so it must run on the same connection as the
            // INSERT to return this report's id, which becomes the folio used in the mail and the
            // response.
            long id;
            using (var c = await db.OpenAsync())
            {
                await c.ExecuteAsync(@"INSERT INTO reportes_bug (usuario_id, usuario_nombre, caja, modulo, version, descripcion, contexto)
                      VALUES (@UsuarioId, @UsuarioNombre, @Caja, @Modulo, @version, @Descripcion, @Contexto)",
                    new { req.UsuarioId, req.UsuarioNombre, req.Caja, req.Modulo, version, req.Descripcion, req.Contexto });
                id = await c.ExecuteScalarAsync<long>("SELECT LAST_INSERT_ID()");
            }

            // Correo al soporte (si Alertas de correo está configurado). Nunca bloquea al cajero.
            var enviado = false;
            try
            {
                var cfg = await CorreoService.LeerAsync(db);
                // Mail is attempted only when the settings exist, are active and have both a host
                // and a recipient; otherwise correo stays false.
                if (cfg != null && cfg.Activo && !string.IsNullOrWhiteSpace(cfg.Host) && !string.IsNullOrWhiteSpace(cfg.Para))
                {
                    string nombreNegocio = "";
                    using (var c2 = await db.OpenAsync())
                    {
                        // A missing or failing negocio row leaves the name empty; the error is
                        // logged and the mail still goes out.
                        try { nombreNegocio = (await c2.ExecuteScalarAsync<string?>("SELECT nombre FROM negocio WHERE id=1")) ?? ""; }
                        catch (Exception ex) { Logs.Omitido("Soporte: nombre del negocio", ex); }
                    }
                    // A blank Contexto drops the whole technical section from the mail.
                    var htmlContexto = string.IsNullOrWhiteSpace(req.Contexto) ? "" :
                        "<p style='margin:12px 0 4px'><b>Información técnica:</b></p><pre style='white-space:pre-wrap;background:#0f172a;color:#e2e8f0;border-radius:8px;padding:10px;font-size:12px'>" + Html(req.Contexto) + "</pre>";
                    var html = $@"<div style='font-family:Segoe UI,Arial,sans-serif;color:#1e293b'>
<h2 style='margin:0 0 6px'>Reporte de problema — {Html(nombreNegocio)}</h2>
<p style='margin:0 0 10px;color:#64748b'>Folio #{id} · {DateTime.Now:dd/MM/yyyy HH:mm}</p>
<table cellpadding='6' style='border-collapse:collapse;font-size:14px'>
<tr><td>Usuario</td><td><b>{Html(req.UsuarioNombre)}</b></td></tr>
<tr><td>Caja</td><td>{Html(req.Caja)}</td></tr>
<tr><td>Módulo</td><td>{Html(req.Modulo)}</td></tr>
<tr><td>Versión</td><td>{Html(version)}</td></tr>
</table>
<p style='margin:12px 0 4px'><b>Descripción:</b></p>
<p style='white-space:pre-wrap;background:#f8fafc;border:1px solid #e2e8f0;border-radius:8px;padding:10px'>{Html(req.Descripcion)}</p>
{htmlContexto}
<p style='color:#94a3b8;font-size:12px;margin-top:14px'>Reporte enviado desde Marchante.</p></div>";
                    await CorreoService.EnviarAsync(cfg, $"Reporte #{id} · {nombreNegocio} · {req.Caja}", html);
                    // The flag is raised as soon as the send returns; the row is then marked on a
                    // fresh connection.
                    enviado = true;
                    using var c3 = await db.OpenAsync();
                    await c3.ExecuteAsync("UPDATE reportes_bug SET enviado=1 WHERE id=@id", new { id });
                }
            }
            catch { /* el cajero ya quedó reportado */ }

            return Results.Ok(new { ok = true, folio = id, version, correo = enviado });
        });

        // dias defaults to 60; with dias=7 and today being the 10th, rows created since midnight
        // of the 3rd are returned, newest first, capped at 500.
        g.MapGet("/lista", async (Db db, int? dias) =>
        {
            using var c = await db.OpenAsync();
            var lista = await c.QueryAsync(@"SELECT id, creado_en, usuario_nombre, caja, modulo, version, descripcion, contexto, enviado
                  FROM reportes_bug
                  WHERE creado_en >= (CURDATE() - INTERVAL @d DAY)
                  ORDER BY creado_en DESC LIMIT 500", new { d = dias ?? 60 });
            return Results.Ok(lista);
        });
    }

    /// <summary>
    /// Null becomes an empty string before encoding, so optional fields render blank instead of
    /// failing.
    /// </summary>
    internal static string Html(string? s) => System.Net.WebUtility.HtmlEncode(s ?? "");

    /// <summary>
    /// Only Descripcion is checked by the handler; the other fields may be left out and default to
    /// null.
    /// </summary>
    public record ReporteBugReq(string Descripcion, int? UsuarioId = null, string? UsuarioNombre = null,
        string? Caja = null, string? Modulo = null, string? Contexto = null);
}
