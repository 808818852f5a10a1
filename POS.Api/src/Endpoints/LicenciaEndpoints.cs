using POS.Api.Security;
using POS.Api.Services;

namespace POS.Api.Endpoints;

/// <summary>Gestión de la licencia de este equipo (servicio del dueño).</summary>
public static class LicenciaEndpoints
{
    public static void MapLicencia(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api/licencia");

        // Huella del equipo (para que el dueño te la dicte al emitir el .lic).
        g.MapGet("/huella", () =>
            Results.Ok(new { huella = Fingerprint.Huella(), huellaTexto = Fingerprint.HuellaLegible() }));

        // Estado actual.
        g.MapGet("/estado", async (LicenciaServicio svc) =>
            Results.Ok(await svc.EstadoAsync()));

        // Guarda/actualiza usuario y contraseña del FTP (los pone el soporte, el dueño nunca los ve).
        g.MapPost("/credenciales", async (LicenciaServicio svc, CredReq req) =>
        {
            // A missing body leaves req null, and ?. makes that a "missing user" error. A blank or
            // whitespace-only user is rejected before anything is saved.
            if (string.IsNullOrWhiteSpace(req?.Usuario))
                return Results.BadRequest(new { ok = false, mensaje = "Falta el usuario." });
            // A missing password is stored as an empty string, so the service never receives null.
            var r = await svc.GuardarCredencialesAsync(req.Usuario, req.Password ?? "");
            return Results.Ok(r);
        });

        // Revalida ahora contra el FTP del dueño.
        g.MapPost("/revalidar", async (LicenciaServicio svc) =>
            Results.Ok(await svc.RevalidarAsync()));

        // Sube un .lic emitido por el dueño a mano (si no hay FTP aún).
        g.MapPost("/subir", async (LicenciaServicio svc, SubirReq req) =>
        {
            // A missing body or content is passed as an empty string, and SubirLicAsync decides
            // whether it is rejected.
            var (ok, msg) = await svc.SubirLicAsync(req?.Contenido ?? "");
            // On success the client gets the refreshed license state, not the message.
            return ok ? Results.Ok(await svc.EstadoAsync())
                      : Results.BadRequest(new { ok = false, mensaje = msg });
        });
    }

    public record SubirReq(string Contenido);
    public record CredReq(string Usuario, string Password);
}
