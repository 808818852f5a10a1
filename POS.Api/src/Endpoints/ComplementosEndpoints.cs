/*
 * Serves downloadable files from a "descargas" folder under the application's base directory,
 * through two GET routes under /api/complementos. One route lists the files and the other returns
 * one of them by name. The folder path is resolved on every request, so files added or removed
 * while the app runs show up without a restart.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace POS.Api.Endpoints;

/// <summary>Descargas privadas para productos complementarios (p. ej. la .exe).</summary>
public static class ComplementosEndpoints
{
    private static string CarpetaDescargas() =>
        Path.Combine(AppContext.BaseDirectory, "descargas");

    public static void MapComplementos(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api/complementos");

        // Lista archivos disponibles
        g.MapGet("/", () =>
        {
            var dir = CarpetaDescargas();
            // A missing folder gives an empty list with 200 rather than an error.
            if (!Directory.Exists(dir)) return Results.Ok(Array.Empty<object>());
            // Names starting with a dot are hidden. The rest are sorted by name, and tamano is the
            // size in bytes.
            var lista = new DirectoryInfo(dir).GetFiles()
                .Where(f => !f.Name.StartsWith("."))
                .OrderBy(f => f.Name)
                .Select(f => new { archivo = f.Name, tamano = f.Length })
                .ToArray();
            return Results.Ok(lista);
        });

        // Descarga un archivo (evita path traversal)
        g.MapGet("/descargar/{archivo}", (string archivo) =>
        {
            var dir  = CarpetaDescargas();
            var safe = Path.GetFileName(archivo);          // solo nombre, sin rutas
            // Any name with directory parts is rejected, because GetFileName strips them and the
            // result then differs from the input. For example, "../x.exe" becomes "x.exe" and gets
            // a 400.
            if (string.IsNullOrWhiteSpace(safe) || safe != archivo)
                return Results.BadRequest(new { error = "nombre invalido" });
            var full = Path.Combine(dir, safe);
            if (!File.Exists(full)) return Results.NotFound(new { error = "no existe" });
            // The octet-stream type, together with the file name, makes the client save the file
            // rather than display it.
            return Results.File(full, "application/octet-stream", safe);
        });
    }
}
