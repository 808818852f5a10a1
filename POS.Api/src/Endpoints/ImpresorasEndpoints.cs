/*
 * Exposes HTTP endpoints for managing printer records, assigning a printer to each product
 * department, and starting print jobs. The CRUD and department handlers open a connection from Db
 * on each request and run Dapper SQL directly against the impresoras and depto_impresora tables.
 * Test prints, sale tickets and comanda printing are handed to ImpresionService, and these
 * handlers only turn its results into JSON. The comanda route is mapped on app rather than on the
 * group, so it does not carry the /api/impresoras prefix.
 */
using Dapper;
using POS.Api.Data;

namespace POS.Api.Endpoints;

/// <summary>Impresoras (red/USB/Windows), ruteo por departamento e impresión de tickets y comandas.</summary>
public static class ImpresorasEndpoints
{
    public static void MapImpresoras(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api/impresoras");

        g.MapGet("/", async (Db db) =>
        {
            using var c = await db.OpenAsync();
            return Results.Ok(await c.QueryAsync(
                "SELECT id, nombre, tipo, host, puerto, nombre_windows AS nombreWindows, zona, activa FROM impresoras ORDER BY nombre"));
        });

        g.MapPost("/", async (Db db, ImpresoraReq r) =>
        {
            if (string.IsNullOrWhiteSpace(r.Nombre)) return Results.BadRequest(new { error = "El nombre es obligatorio." });
            // A host is required only when Tipo is exactly "red". Other types are accepted with a
            // null host.
            if (r.Tipo == "red" && string.IsNullOrWhiteSpace(r.Host))
                return Results.BadRequest(new { error = "El host/IP es obligatorio para impresoras de red." });
            using var c = await db.OpenAsync();
            // The INSERT and SELECT LAST_INSERT_ID() run as one command on the same connection, so
            // the scalar returned is the id of the row just inserted.
            var id = await c.ExecuteScalarAsync<long>(@"INSERT INTO impresoras (nombre,tipo,host,puerto,nombre_windows,zona,activa)
                  VALUES (@Nombre,@Tipo,@Host,@Puerto,@NombreWindows,@Zona,@Activa);
                  SELECT LAST_INSERT_ID();", new { r.Nombre, r.Tipo, r.Host, r.Puerto, r.NombreWindows, r.Zona, r.Activa });
            return Results.Ok(new { id });
        });

        g.MapPut("/{id:int}", async (Db db, int id, ImpresoraReq r) =>
        {
            using var c = await db.OpenAsync();
            // The affected-row count is not read, so the response is ok=true whether or not a
            // printer with that id exists.
            await c.ExecuteAsync(@"UPDATE impresoras SET nombre=@Nombre,tipo=@Tipo,host=@Host,puerto=@Puerto,
                  nombre_windows=@NombreWindows,zona=@Zona,activa=@Activa WHERE id=@id",
                new { id, r.Nombre, r.Tipo, r.Host, r.Puerto, r.NombreWindows, r.Zona, r.Activa });
            return Results.Ok(new { ok = true });
        });

        g.MapDelete("/{id:int}", async (Db db, int id) =>
        {
            using var c = await db.OpenAsync();
            await c.ExecuteAsync("DELETE FROM impresoras WHERE id=@id", new { id });
            return Results.Ok(new { ok = true });
        });

        g.MapPost("/{id:int}/probar", async (Db db, POS.Api.Services.ImpresionService imp, int id) =>
        {
            using var c = await db.OpenAsync();
            var pr = await c.QueryFirstOrDefaultAsync("SELECT * FROM impresoras WHERE id=@id", new { id });
            if (pr is null) return Results.NotFound();
            // The dynamic row from Dapper is passed as a plain object, so the whole row, with
            // every column, goes to the service.
            var (ok, msg) = await imp.ProbarAsync((object)pr);
            // A failed test with a null message is reported as "Sin respuesta."
            return Results.Ok(new { ok, mensaje = ok ? "Impresión de prueba enviada." : (msg ?? "Sin respuesta.") });
        });

        // ---------- Departamentos y ruteo ----------
        g.MapGet("/deptos", async (Db db) =>
        {
            // Departamentos que ya están en el catálogo, con su impresora asignada (si la tienen)
            using var c = await db.OpenAsync();
            // The same TRIM is used in the select and in the join. This lets "Bar " and "Bar"
            // collapse into one DISTINCT row and match the stored key. The LEFT JOIN keeps
            // departments that have no printer, with impresoraId null.
            var rows = await c.QueryAsync(@"SELECT DISTINCT TRIM(p.departamento) AS departamento, d.impresora_id AS impresoraId
                  FROM productos p
                  LEFT JOIN depto_impresora d ON d.departamento = TRIM(p.departamento)
                  WHERE p.activo=1 AND p.departamento IS NOT NULL AND TRIM(p.departamento) <> ''
                  ORDER BY departamento");
            return Results.Ok(rows);
        });

        g.MapPut("/deptos", async (Db db, DeptoReq r) =>
        {
            if (string.IsNullOrWhiteSpace(r.Departamento)) return Results.BadRequest(new { error = "Departamento vacío." });
            using var c = await db.OpenAsync();
            // When the insert hits a duplicate key, impresora_id is overwritten instead, so
            // calling this again reassigns the department. Departamento is stored untrimmed here,
            // while the listing joins on the trimmed value.
            await c.ExecuteAsync(@"INSERT INTO depto_impresora (departamento, impresora_id) VALUES (@Departamento, @ImpresoraId)
                  ON DUPLICATE KEY UPDATE impresora_id=@ImpresoraId", r);
            return Results.Ok(new { ok = true });
        });

        // impresoraId is not part of the route, so it is bound from the query string. Any failure
        // from the service becomes a 400 carrying its error text.
        g.MapPost("/ventas/{ventaId:long}/imprimir", async (Db db, POS.Api.Services.ImpresionService imp, long ventaId, int impresoraId) =>
        {
            var (ok, error) = await imp.ImprimirVentaAsync(ventaId, impresoraId);
            return ok ? Results.Ok(new { ok }) : Results.BadRequest(new { error });
        });

        // Enviar una comanda a sus impresoras
        app.MapPost("/api/fonda/comandas/{id:long}/imprimir", async (Db db, POS.Api.Services.ImpresionService imp, long id) =>
        {
            // n counts the printers the comanda was sent to, so ok is false when nothing was sent.
            var n = await imp.ImprimirComandaAsync(id);
            return Results.Ok(new { ok = n > 0, enviadas = n });
        });
    }

    /// <summary>
    /// Properties omitted from the request keep these defaults: type "red", port 9100, zone "caja",
    /// active.
    /// </summary>
    public class ImpresoraReq
    {
        public string Nombre { get; set; } = "";
        public string Tipo { get; set; } = "red";
        public string? Host { get; set; }
        public int Puerto { get; set; } = 9100;
        public string? NombreWindows { get; set; }
        public string Zona { get; set; } = "caja";
        public bool Activa { get; set; } = true;
    }

    public class DeptoReq
    {
        public string Departamento { get; set; } = "";
        /// <summary>
        /// The type is a non-nullable int, so an omitted value arrives as 0 and is stored as
        /// printer id 0.
        /// </summary>
        public int ImpresoraId { get; set; }
    }
}
