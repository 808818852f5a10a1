/*
 * Exposes the update endpoints under /api/actualizacion: GET /estado returns the Actualizador's
 * status, and POST /buscar forces a search-and-apply.
 */
using POS.Api.Services;

namespace POS.Api.Endpoints;

public static class ActualizacionEndpoints
{
    public static void MapActualizacion(this IEndpointRouteBuilder app)
    {
        var grupo = app.MapGroup("/api/actualizacion");

        grupo.MapGet("/estado", async (Actualizador act) => Results.Ok(await act.EstadoAsync()));

        grupo.MapPost("/buscar", async (Actualizador act) =>
        {
            try
            {
                var (ok, msg) = await act.BuscarYAplicarAsync(forzar: true);
                return Results.Ok(new { ok, mensaje = msg });
            }
            catch (Exception ex)
            {
                Logs.Error("Actualizacion: buscar y aplicar", ex);
                // Errors are logged but still answered with status 200 and ok false, so clients
                // must read the body rather than the status code.
                return Results.Ok(new { ok = false, mensaje = "No se pudo aplicar la actualización: " + ex.Message });
            }
        });
    }
}
