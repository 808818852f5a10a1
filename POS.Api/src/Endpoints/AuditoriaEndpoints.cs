/*
 * Serves GET /api/auditoria, a single activity timeline built in one query from six sources:
 * sales, inventory movements, shift openings, shift closings, abonos and the auditoria table. The
 * optional desde, hasta and usuarioId filters apply to every source, and a null value turns that
 * filter off.
 */
using Dapper;
using POS.Api.Data;

namespace POS.Api.Endpoints;

public static class AuditoriaEndpoints
{
    public static void MapAuditoria(this IEndpointRouteBuilder app)
    {
        app.MapGet("/api/auditoria", async (Db db, string? desde, string? hasta, int? usuarioId) =>
        {
            using var c = await db.OpenAsync();
            // Each branch keeps only its own 300 newest rows, and then the outer query sorts by
            // fecha and keeps 300 again. This still gives the true newest 300 overall, because any
            // row in the overall top 300 is also in its own source's top 300. Ranges are
            // half-open: desde is inclusive and hasta is exclusive. Column names come from the
            // first branch, so the later branches only have to match its column order. Inventory
            // and auditoria rows use a LEFT JOIN and show 'sistema' when no user matches. The
            // other sources use inner joins, so their rows without a matching user are dropped.
            var sql = @"
SELECT * FROM (
  (SELECT v.creado_en AS fecha, v.usuario_id AS usuarioId, u.nombre AS usuario,
          'Venta' AS accion,
          CONCAT('Folio ', COALESCE(v.folio,''), ' - $', ROUND(v.total,2), ' - ', v.origen, ' - ', v.estado) AS detalle
   FROM ventas v JOIN usuarios u ON u.id = v.usuario_id
   WHERE (@desde IS NULL OR v.creado_en >= @desde)
     AND (@hasta IS NULL OR v.creado_en < @hasta)
     AND (@usuarioId IS NULL OR v.usuario_id = @usuarioId)
   ORDER BY v.creado_en DESC LIMIT 300)
  UNION ALL
  (SELECT m.creado_en, m.usuario_id, COALESCE(u.nombre,'sistema'),
          CONCAT('Inventario: ', m.tipo),
          CONCAT(p.descripcion, ' - ', m.cantidad, COALESCE(CONCAT(' - ', m.referencia), ''))
   FROM inventario_movimientos m
   JOIN productos p ON p.id = m.producto_id
   LEFT JOIN usuarios u ON u.id = m.usuario_id
   WHERE (@desde IS NULL OR m.creado_en >= @desde)
     AND (@hasta IS NULL OR m.creado_en < @hasta)
     AND (@usuarioId IS NULL OR m.usuario_id = @usuarioId)
   ORDER BY m.creado_en DESC LIMIT 300)
  UNION ALL
  (SELECT t.abierto_en, t.usuario_id, u.nombre, 'Abrió turno',
          CONCAT(t.caja, ' - fondo $', ROUND(t.fondo_inicial,2))
   FROM turnos t JOIN usuarios u ON u.id = t.usuario_id
   WHERE (@desde IS NULL OR t.abierto_en >= @desde)
     AND (@hasta IS NULL OR t.abierto_en < @hasta)
     AND (@usuarioId IS NULL OR t.usuario_id = @usuarioId)
   ORDER BY t.abierto_en DESC LIMIT 300)
  UNION ALL
  (SELECT t.cerrado_en, t.usuario_id, u.nombre, 'Cerró turno',
          CONCAT(t.caja, ' - dif $', ROUND(COALESCE(t.diferencia,0),2))
   FROM turnos t JOIN usuarios u ON u.id = t.usuario_id
   WHERE t.cerrado_en IS NOT NULL
     AND (@desde IS NULL OR t.cerrado_en >= @desde)
     AND (@hasta IS NULL OR t.cerrado_en < @hasta)
     AND (@usuarioId IS NULL OR t.usuario_id = @usuarioId)
   ORDER BY t.cerrado_en DESC LIMIT 300)
  UNION ALL
  (SELECT a.creado_en, a.usuario_id, u.nombre, 'Abono',
          CONCAT('$', ROUND(a.monto,2))
   FROM abonos a JOIN usuarios u ON u.id = a.usuario_id
   WHERE (@desde IS NULL OR a.creado_en >= @desde)
     AND (@hasta IS NULL OR a.creado_en < @hasta)
     AND (@usuarioId IS NULL OR a.usuario_id = @usuarioId)
   ORDER BY a.creado_en DESC LIMIT 300)
  UNION ALL
  (SELECT ab.creado_en, ab.usuario_id, COALESCE(u.nombre,'sistema'),
          ab.accion, ab.detalle
   FROM auditoria ab LEFT JOIN usuarios u ON u.id = ab.usuario_id
   WHERE (@desde IS NULL OR ab.creado_en >= @desde)
     AND (@hasta IS NULL OR ab.creado_en < @hasta)
     AND (@usuarioId IS NULL OR ab.usuario_id = @usuarioId)
   ORDER BY ab.creado_en DESC LIMIT 300)
) x
ORDER BY x.fecha DESC
LIMIT 300";
            // desde and hasta are passed as strings for the database to compare against the
            // timestamp columns. Rows come back untyped, keyed fecha, usuarioId, usuario, accion
            // and detalle.
            var filas = await c.QueryAsync(sql, new { desde, hasta, usuarioId });
            return Results.Ok(filas);
        });
    }
}
