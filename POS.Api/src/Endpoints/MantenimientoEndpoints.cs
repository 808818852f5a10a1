using Dapper;
using POS.Api.Data;

namespace POS.Api.Endpoints;

/// <summary>Mantenimiento seguro: ver tablas y vaciarlas (TRUNCATE) respetando la integridad referencial.</summary>
public static class MantenimientoEndpoints
{
    // Nunca se vacía: el dueño se bloquearía si pierde sus usuarios/roles/permisos.
    static readonly HashSet<string> Protegidas = new(StringComparer.OrdinalIgnoreCase) { "usuarios" };

    public static void MapMantenimiento(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api/mantenimiento");

        // Listado de tablas con su cantidad de filas (COUNT exacto: MariaDB no expone el conteo exacto).
        g.MapGet("/tablas", async (Db db) =>
        {
            using var c = await db.OpenAsync();
            var tablas = (await c.QueryAsync<string>(
                @"SELECT table_name FROM information_schema.tables
                  WHERE table_schema = DATABASE() AND table_type='BASE TABLE'
                  ORDER BY table_name")).ToList();
            var lista = new List<object>(tablas.Count);
            foreach (var t in tablas)
            {
                long filas = 0;
                // A failed count is logged and shown as 0, so one bad table does not abort the
                // listing.
                try { filas = await c.ExecuteScalarAsync<long>($"SELECT COUNT(*) FROM `{t}`"); }
                catch (Exception ex) { POS.Api.Services.Logs.Omitido("Mantenimiento: contar filas", ex); }
                lista.Add(new { Tabla = t, Filas = filas, Protegida = Protegidas.Contains(t) });
            }
            return Results.Ok(lista);
        });

        // Vacía las tablas marcadas (TRUNCATE = borra todo, conserva estructura, reinicia autoincrementos).
        g.MapPost("/vaciar", async (Db db, VaciarReq r) =>
        {
            if (r.Tablas == null || r.Tablas.Length == 0)
                return Results.BadRequest(new { mensaje = "No seleccionaste ninguna tabla." });

            using var c = await db.OpenAsync();
            // Sólo tablas reales del esquema (evita inyección) y nunca las protegidas.
            var reales = (await c.QueryAsync<string>(
                "SELECT table_name FROM information_schema.tables WHERE table_schema = DATABASE() AND table_type='BASE TABLE'"))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Only names that exist in the schema get through, so the interpolated names are real
            // tables. Distinct is case-insensitive, so "Ventas" and "ventas" are truncated only
            // once.
            var objetivo = r.Tablas
                .Where(t => reales.Contains(t) && !Protegidas.Contains(t))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (objetivo.Count == 0)
                return Results.BadRequest(new { mensaje = "Ninguna tabla válida para vaciar (¿protegida o inexistente?)." });

            var resultados = new List<object>();
            // This is switched off for the session on this connection, so a parent table can be
            // truncated even while other tables still reference it. Because of this, the order of
            // objetivo does not matter.
            await c.ExecuteAsync("SET FOREIGN_KEY_CHECKS=0");
            try
            {
                foreach (var t in objetivo)
                {
                    long antes = 0;
                    // This count is reported as the number of rows deleted. If it fails, 0 is
                    // reported and the table is still emptied.
                    try { antes = await c.ExecuteScalarAsync<long>($"SELECT COUNT(*) FROM `{t}`"); }
                    catch (Exception ex) { POS.Api.Services.Logs.Omitido("Mantenimiento: contar filas antes de limpiar", ex); }
                    await c.ExecuteAsync($"TRUNCATE TABLE `{t}`");   // borra todos los registros y reinicia el consecutivo
                    resultados.Add(new { Tabla = t, Filas = antes });
                }
            }
            finally
            {
                // This sits in finally so a failed TRUNCATE still restores the checks on this
                // connection.
                await c.ExecuteAsync("SET FOREIGN_KEY_CHECKS=1");
            }

            // This runs only if every TRUNCATE succeeded, because an exception skips it. A missing
            // UsuarioId is logged as 0.
            await Bitacora.RegistrarAsync(c, r.UsuarioId ?? 0, "Vació tablas (mantenimiento)", string.Join(", ", objetivo));
            return Results.Ok(new { resultados });
        });
    }

    public record VaciarReq(string[] Tablas, int? UsuarioId);

    sealed class TablaRow { public string Tabla { get; set; } = ""; public long Filas { get; set; } }
}
