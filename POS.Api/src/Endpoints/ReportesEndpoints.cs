/*
 * Registers read-only GET report endpoints. They cover a shift cash-out, sales series, a global
 * daily cut, sales by department, shrinkage, and a business-health summary. Each request opens its
 * own connection from Db, runs Dapper queries with MySQL date functions, and returns one anonymous
 * object as JSON. Most sales queries leave out rows whose estado is 'cancelada'. The cash-out and
 * health endpoints wrap most queries in try/catch, so a failing query leaves zero, null or an
 * empty list while the rest still returns. The other reports let any query error fail the request.
 */
using Dapper;
using POS.Api.Data;

namespace POS.Api.Endpoints;

public static class ReportesEndpoints
{
    /// <summary>
    /// Extension method on the route builder. Each lambda receives Db from the framework and binds
    /// route and query-string values by parameter name. An absent query value arrives as null.
    /// </summary>
    public static void MapReportes(this IEndpointRouteBuilder app)
    {
        // Corte de caja de un turno.
        app.MapGet("/api/turnos/{id:int}/corte", async (Db db, int id) =>
        {
            // The using declaration disposes the connection when the lambda ends. Every query
            // below runs one after another on this same connection.
            using var c = await db.OpenAsync();
            // Dapper returns a dynamic row, or null when no shift has this id. Null answers 404
            // before any other query runs.
            var turno = await c.QueryFirstOrDefaultAsync(
                @"SELECT id, usuario_id, caja, fondo_inicial, abierto_en, cerrado_en, estado, diferencia FROM turnos WHERE id=@id",
                new { id });
            if (turno is null) return Results.NotFound();

            // A sale split across methods counts as a ticket in each method's row. For example,
            // 100 in efectivo plus 50 in another method adds one ticket to both rows, so these
            // ticket counts can add up to more than totales.ventas.
            var porMetodo = await c.QueryAsync(
                @"SELECT pg.metodo, SUM(pg.monto) AS monto, COUNT(DISTINCT v.id) AS tickets
                   FROM pagos pg JOIN ventas v ON v.id = pg.venta_id
                   WHERE v.turno_id=@id AND v.estado<>'cancelada'
                   GROUP BY pg.metodo", new { id });
            // Totals come from ventas.total, not from payments. With no sales, COUNT gives 0 and
            // COALESCE turns the null SUM into 0.
            var totales = await c.QueryFirstOrDefaultAsync(
                @"SELECT COUNT(*) AS ventas, COALESCE(SUM(total),0) AS total
                   FROM ventas WHERE turno_id=@id AND estado<>'cancelada'", new { id });

            // Efectivo esperado en caja = fondo + cobrado en efectivo.
            decimal fondo = (decimal)turno.fondo_inicial;
            // Only payments with metodo 'efectivo' on non-canceled sales of this shift count.
            // COALESCE keeps the scalar from being null, so the decimal conversion always gets a
            // number.
            decimal efectivo = await c.ExecuteScalarAsync<decimal>(
                @"SELECT COALESCE(SUM(pg.monto),0) FROM pagos pg JOIN ventas v ON v.id=pg.venta_id
                   WHERE v.turno_id=@id AND pg.metodo='efectivo' AND v.estado<>'cancelada'", new { id });

            // Entradas y salidas de caja registradas con "Datos de caja" durante
            // el turno (fondeos, retiros, gastos, depósitos...).
            decimal entradas = 0, salidas = 0;
            // Starts as an empty list so the response still carries an array if the block below
            // throws.
            IEnumerable<dynamic> movimientos = Array.Empty<dynamic>();
            // All three queries share one try. If a later query throws, values already assigned
            // are kept; for example, entradas keeps its sum if the salidas query fails. The
            // failure is logged through Logs.Omitido.
            try
            {
                // Rows of tipo 'entrada' add to cash in the drawer and rows of tipo 'salida'
                // subtract from it. The amounts are summed as stored and the sign comes from the
                // tipo.
                entradas = await c.ExecuteScalarAsync<decimal>(
                    "SELECT COALESCE(SUM(monto),0) FROM movimientos_caja WHERE turno_id=@id AND tipo='entrada'", new { id });
                salidas = await c.ExecuteScalarAsync<decimal>(
                    "SELECT COALESCE(SUM(monto),0) FROM movimientos_caja WHERE turno_id=@id AND tipo='salida'", new { id });
                // Lists every drawer movement of the shift, newest id first. The LEFT JOIN keeps a
                // movement even when its user row is missing, with usuario null.
                movimientos = await c.QueryAsync(
                    @"SELECT m.tipo, m.monto, m.motivo, m.creado_en AS creadoEn, u.nombre AS usuario
                      FROM movimientos_caja m LEFT JOIN usuarios u ON u.id=m.usuario_id
                      WHERE m.turno_id=@id ORDER BY m.id DESC", new { id });
            }
            catch (Exception ex) { Services.Logs.Omitido("Corte: movimientos de caja del turno", ex); }

            // Abonos en efectivo cobrados durante el turno — son dinero que
            // entra a caja y hay que contarlos en el efectivo del corte.
            decimal abonosEfectivo = 0;
            // Any failure here is swallowed without logging and leaves abonosEfectivo at 0.
            try
            {
                // Only cash payments on account that carry this shift's turno_id count.
                abonosEfectivo = await c.ExecuteScalarAsync<decimal>(
                    "SELECT COALESCE(SUM(monto),0) FROM abonos WHERE turno_id=@id AND metodo='efectivo'",
                    new { id });
            }
            catch { /* instalación sin la tabla de abonos */ }

            // Utilidad de productos vendidos: importe − costo × cantidad.
            decimal ganancia = 0;
            // Cost is product cost × quantity × presentation factor, with factor 1 when the line
            // has no presentation. Example: importe 60, costo 10, cantidad 2, factor 3 gives 60 −
            // 60 = 0. A line with no matching product has a null cost that SUM skips, so its
            // importe counts as pure profit. Failure leaves 0.
            try
            {
                ganancia = await c.ExecuteScalarAsync<decimal>(
                    @"SELECT COALESCE(SUM(vd.importe),0) - COALESCE(SUM(p.costo*vd.cantidad*COALESCE(pr.factor,1)),0)
                      FROM venta_detalle vd
                      JOIN ventas v ON v.id = vd.venta_id
                      LEFT JOIN productos p ON p.id = vd.producto_id
                      LEFT JOIN presentaciones pr ON pr.id = vd.presentacion_id
                      WHERE v.turno_id=@id AND v.estado<>'cancelada'", new { id });
            }
            catch { /* costo no registrado */ }

            // Desglose del corte.
            IEnumerable<dynamic> porDepto;
            // NULLIF turns an empty department into null, so empty, missing and unmatched products
            // all land in 'SIN DEPTO'. GROUP BY 1 groups by that first select expression.
            try
            {
                porDepto = await c.QueryAsync(
                    @"SELECT COALESCE(NULLIF(p.departamento,''),'SIN DEPTO') AS departamento,
                             SUM(vd.cantidad) AS cantidad, SUM(vd.importe) AS importe
                      FROM venta_detalle vd
                      JOIN ventas v ON v.id = vd.venta_id
                      LEFT JOIN productos p ON p.id = vd.producto_id
                      WHERE v.turno_id=@id AND v.estado<>'cancelada'
                      GROUP BY 1 ORDER BY importe DESC", new { id });
            }
            catch { porDepto = Array.Empty<dynamic>(); }

            IEnumerable<dynamic> productos;
            try
            {
                // Groups by the description text on the sale line, so one product sold under two
                // descriptions shows as two rows. Only the 100 rows with the highest importe are
                // returned.
                productos = await c.QueryAsync(
                    @"SELECT vd.descripcion, SUM(vd.cantidad) AS cantidad, SUM(vd.importe) AS importe
                      FROM venta_detalle vd JOIN ventas v ON v.id = vd.venta_id
                      WHERE v.turno_id=@id AND v.estado<>'cancelada'
                      GROUP BY vd.descripcion ORDER BY importe DESC LIMIT 100", new { id });
            }
            catch { productos = Array.Empty<dynamic>(); }

            IEnumerable<dynamic> porEntrega;
            try
            {
                // One row per distinct entrega value; sales with a null entrega share a single
                // row.
                porEntrega = await c.QueryAsync(
                    @"SELECT entrega, COUNT(*) AS ventas, COALESCE(SUM(total),0) AS total
                      FROM ventas WHERE turno_id=@id AND estado<>'cancelada' GROUP BY entrega", new { id });
            }
            catch { porEntrega = Array.Empty<dynamic>(); }

            IEnumerable<dynamic> porUsuario;
            try
            {
                // Only users with at least one non-canceled sale in this shift appear. Each
                // correlated subquery repeats the shift and estado filters for that user, and the
                // efectivo column sums only that user's cash payments.
                porUsuario = await c.QueryAsync(
                    @"SELECT u.id AS usuarioId, u.nombre AS usuario,
                        (SELECT COUNT(*) FROM ventas v2 WHERE v2.turno_id=@id AND v2.usuario_id=u.id AND v2.estado<>'cancelada') AS ventas,
                        (SELECT COALESCE(SUM(total),0) FROM ventas v2 WHERE v2.turno_id=@id AND v2.usuario_id=u.id AND v2.estado<>'cancelada') AS total,
                        (SELECT COALESCE(SUM(pg.monto),0) FROM pagos pg JOIN ventas v3 ON v3.id=pg.venta_id
                           WHERE v3.turno_id=@id AND v3.usuario_id=u.id AND v3.estado<>'cancelada' AND pg.metodo='efectivo') AS efectivo
                      FROM usuarios u
                      WHERE u.id IN (SELECT DISTINCT usuario_id FROM ventas WHERE turno_id=@id AND estado<>'cancelada')
                      ORDER BY total DESC", new { id });
            }
            catch { porUsuario = Array.Empty<dynamic>(); }

            IEnumerable<dynamic> porOrigen;
            try
            {
                // The inner subquery is null for a sale with no cash payment, the outer SUM skips
                // those nulls, and COALESCE gives 0 for a group with no cash at all.
                porOrigen = await c.QueryAsync(
                    @"SELECT origen, COUNT(*) AS ventas, COALESCE(SUM(total),0) AS total,
                        COALESCE(SUM((SELECT SUM(pg.monto) FROM pagos pg WHERE pg.venta_id=v.id AND pg.metodo='efectivo')),0) AS efectivo
                      FROM ventas v WHERE turno_id=@id AND estado<>'cancelada' GROUP BY origen", new { id });
            }
            catch { porOrigen = Array.Empty<dynamic>(); }

            // Ventas canceladas del turno — para que el corte sea transparente.
            object? canceladas = null;
            // Counts and totals only the canceled sales of the shift. A failing query leaves
            // canceladas null in the response.
            try
            {
                canceladas = (await c.QueryFirstOrDefaultAsync(
                    @"SELECT COUNT(*) AS ventas, COALESCE(SUM(total),0) AS total
                      FROM ventas WHERE turno_id=@id AND estado='cancelada'", new { id }));
            }
            catch { }

            decimal? diferencia = null;
            // Reading a member of the dynamic row and converting it to decimal? happens at run
            // time. Any exception here leaves diferencia null.
            try { diferencia = turno.diferencia; } catch { }

            // efectivoEnCaja = opening float + cash payments + cash abonos + entries − exits.
            // Example: 500 + 1200 + 300 + 100 − 250 = 1850.
            return Results.Ok(new
            {
                turno,
                porMetodo,
                totales,
                ganancia,
                abonosEfectivo,
                efectivo,
                efectivoEnCaja = fondo + efectivo + abonosEfectivo + entradas - salidas,
                efectivoEntradas = entradas,
                efectivoSalidas = salidas,
                movimientosCaja = movimientos,
                productos,
                porDepartamento = porDepto,
                porEntrega,
                porUsuario,
                porOrigen,
                canceladas,
                diferencia
            });
        });

        // Ventas por hora o por día.
        app.MapGet("/api/reportes/ventas", async (Db db, string? rango, string? caja, int? usuarioId) =>
        {
            // "semana" covers today plus the 6 previous days and "mes" covers 30 days, both
            // grouped by day. Any other value, or none, means today grouped by hour. The SQL
            // fragments come only from these fixed arms, while caja and usuarioId stay bound
            // parameters.
            var (desde, agrupa) = rango switch
            {
                "semana" => ("CURDATE() - INTERVAL 6 DAY", "%Y-%m-%d"),
                "mes"    => ("CURDATE() - INTERVAL 29 DAY", "%Y-%m-%d"),
                _        => ("CURDATE()", "%H:00")
            };
            using var c = await db.OpenAsync();
            // The labels are zero-padded ("%Y-%m-%d", "%H:00"), so sorting them as text is
            // chronological, for example "09:00" before "10:00". A null @caja or @usuarioId turns
            // its filter off.
            var serie = await c.QueryAsync($@"
                SELECT DATE_FORMAT(v.creado_en, '{agrupa}') AS etiqueta,
                          COUNT(*) AS ventas, COALESCE(SUM(v.total),0) AS total
                   FROM ventas v JOIN turnos t ON t.id = v.turno_id
                   WHERE v.estado<>'cancelada' AND v.creado_en >= {desde}
                     AND (@caja IS NULL OR t.caja = @caja)
                     AND (@usuarioId IS NULL OR v.usuario_id = @usuarioId)
                   GROUP BY etiqueta ORDER BY etiqueta", new { caja, usuarioId });
            // Uses the same window and filters as the series. AVG gives the average ticket, and
            // COALESCE returns 0 when no sale matches.
            var resumen = await c.QueryFirstOrDefaultAsync(@"
                SELECT COUNT(*) AS ventas, COALESCE(SUM(v.total),0) AS total,
                          COALESCE(AVG(v.total),0) AS ticketPromedio
                   FROM ventas v JOIN turnos t ON t.id = v.turno_id
                   WHERE v.estado<>'cancelada' AND v.creado_en >= " + desde + @"
                     AND (@caja IS NULL OR t.caja = @caja)
                     AND (@usuarioId IS NULL OR v.usuario_id = @usuarioId)", new { caja, usuarioId });

            // Últimas ventas individuales del rango, para listarlas en la pestaña
            // "Ventas" (nº, hora, monto, cajero, estado).
            var ventas = await c.QueryAsync(@"
                SELECT v.id, v.folio, v.total, v.estado, v.creado_en AS creado_en,
                          t.caja, u.nombre AS usuario, v.usuario_id AS usuarioId,
                          v.turno_id AS turnoId, t.estado AS turnoEstado
                   FROM ventas v
                   JOIN turnos t ON t.id = v.turno_id
                   JOIN usuarios u ON u.id = v.usuario_id
                   WHERE v.estado<>'cancelada' AND v.creado_en >= " + desde + @"
                     AND (@caja IS NULL OR t.caja = @caja)
                     AND (@usuarioId IS NULL OR v.usuario_id = @usuarioId)
                   ORDER BY v.creado_en DESC LIMIT 100", new { caja, usuarioId });

            // The echoed rango is "dia" only when the parameter is absent; an unrecognized value
            // is echoed as sent while the data covers today.
            return Results.Ok(new { rango = rango ?? "dia", serie, resumen, ventas });
        });

        // Corte global por día calendario: agrega todas las cajas.
        app.MapGet("/api/reportes/corte-global", async (Db db, string? desde, string? hasta) =>
        {
            // Without desde the window starts today and without hasta it ends at tomorrow,
            // exclusive, so the default is the current server-local day. Both stay strings passed
            // as parameters to the database comparison.
            var d = !string.IsNullOrWhiteSpace(desde) ? desde : DateTime.Today.ToString("yyyy-MM-dd");
            var h = !string.IsNullOrWhiteSpace(hasta) ? hasta : DateTime.Today.AddDays(1).ToString("yyyy-MM-dd");
            using var c = await db.OpenAsync();
            // The filter is half-open, creado_en >= d and < h, so a sale exactly at h belongs to
            // the next window.
            var resumen = await c.QueryFirstOrDefaultAsync(@"
                SELECT COUNT(*) AS ventas, COALESCE(SUM(total),0) AS total,
                         COALESCE(AVG(total),0) AS ticketPromedio
                  FROM ventas WHERE estado<>'cancelada' AND creado_en >= @d AND creado_en < @h",
                new { d, h });
            // Groups by the register of the shift each sale belongs to. Cash per register comes
            // from the same per-sale subquery as the shift cut, with nulls skipped and COALESCE
            // giving 0.
            var porCaja = await c.QueryAsync(@"
                SELECT t.caja, COUNT(*) AS ventas, COALESCE(SUM(v.total),0) AS total,
                         COALESCE(SUM((SELECT SUM(pg.monto) FROM pagos pg WHERE pg.venta_id=v.id AND pg.metodo='efectivo')),0) AS efectivo
                  FROM ventas v JOIN turnos t ON t.id = v.turno_id
                  WHERE v.estado<>'cancelada' AND v.creado_en >= @d AND v.creado_en < @h
                  GROUP BY t.caja ORDER BY total DESC", new { d, h });
            // TRIM also sends whitespace-only department names to 'Sin departamento'. The inner
            // JOIN to productos drops lines with no matching product from every column, and cost
            // uses the presentation factor as in the shift cut.
            var porDepartamento = await c.QueryAsync(@"
                SELECT COALESCE(NULLIF(TRIM(p.departamento),''), 'Sin departamento') AS departamento,
                         COUNT(DISTINCT v.id) AS ventas, COALESCE(SUM(vd.cantidad),0) AS cantidad,
                         COALESCE(SUM(vd.importe),0) AS total,
                         COALESCE(SUM(vd.cantidad * COALESCE(pr.factor,1) * p.costo),0) AS costoEstimado,
                         COALESCE(SUM(vd.importe) - SUM(vd.cantidad * COALESCE(pr.factor,1) * p.costo),0) AS utilidad
                  FROM venta_detalle vd
                  JOIN ventas v ON v.id = vd.venta_id
                  JOIN productos p ON p.id = vd.producto_id
                  LEFT JOIN presentaciones pr ON pr.id = vd.presentacion_id
                  WHERE v.estado<>'cancelada' AND v.creado_en >= @d AND v.creado_en < @h
                  GROUP BY 1 ORDER BY total DESC", new { d, h });
            // Ticket counts are distinct sales per method, so a split payment counts under each
            // method used.
            var porMetodo = await c.QueryAsync(@"
                SELECT pg.metodo, COUNT(DISTINCT v.id) AS tickets, COALESCE(SUM(pg.monto),0) AS monto
                  FROM pagos pg JOIN ventas v ON v.id = pg.venta_id
                  WHERE v.estado<>'cancelada' AND v.creado_en >= @d AND v.creado_en < @h
                  GROUP BY pg.metodo ORDER BY monto DESC", new { d, h });
            // Only negative movements of type merma or ajuste count. ABS makes them positive units
            // valued at the product's current costo. Example: cantidad −3, costo 12 gives cantidad
            // 3 and costoEstimado 36.
            var mermasPorDepto = await c.QueryAsync(@"
                SELECT COALESCE(NULLIF(TRIM(p.departamento),''), 'Sin departamento') AS departamento,
                         COUNT(*) AS movimientos, COALESCE(SUM(ABS(m.cantidad)),0) AS cantidad,
                         COALESCE(SUM(ABS(m.cantidad) * p.costo),0) AS costoEstimado
                  FROM inventario_movimientos m JOIN productos p ON p.id = m.producto_id
                  WHERE m.tipo IN ('merma','ajuste') AND m.cantidad < 0
                    AND m.creado_en >= @d AND m.creado_en < @h
                  GROUP BY 1 ORDER BY cantidad DESC", new { d, h });
            return Results.Ok(new
            {
                desde = d,
                hasta = h,
                resumen,
                porCaja,
                porDepartamento,
                porMetodo,
                mermasPorDepartamento = mermasPorDepto
            });
        });

        // Ventas por departamento (utilidad).
        app.MapGet("/api/reportes/ventas-departamento", async (Db db, string? rango) =>
        {
            // Same window rule as the sales report. This endpoint has no filters, so the queries
            // carry no parameters.
            var desde = rango switch { "semana" => "CURDATE() - INTERVAL 6 DAY", "mes" => "CURDATE() - INTERVAL 29 DAY", _ => "CURDATE()" };
            using var c = await db.OpenAsync();
            // Same department breakdown as the global cut, but the window starts at a relative day
            // and has no upper bound.
            var rows = await c.QueryAsync(@"
                SELECT COALESCE(NULLIF(TRIM(p.departamento),''), 'Sin departamento') AS departamento,
                          COUNT(DISTINCT v.id) AS ventas, COALESCE(SUM(vd.cantidad),0) AS cantidad,
                          COALESCE(SUM(vd.importe),0) AS total,
                          COALESCE(SUM(vd.cantidad * COALESCE(pr.factor,1) * p.costo),0) AS costoEstimado,
                          COALESCE(SUM(vd.importe) - SUM(vd.cantidad * COALESCE(pr.factor,1) * p.costo),0) AS utilidad
                   FROM venta_detalle vd
                   JOIN ventas v ON v.id = vd.venta_id
                   JOIN productos p ON p.id = vd.producto_id
                   LEFT JOIN presentaciones pr ON pr.id = vd.presentacion_id
                   WHERE v.estado<>'cancelada' AND v.creado_en >= " + desde + @"
                   GROUP BY 1 ORDER BY total DESC");
            // Aggregates the same join without grouping. A sale with items in two departments adds
            // 1 to ventas in each department row but only 1 here, because COUNT(DISTINCT) runs
            // over the whole set.
            var resumen = await c.QueryFirstOrDefaultAsync(@"
                SELECT COUNT(DISTINCT v.id) AS ventas, COALESCE(SUM(vd.importe),0) AS total,
                          COALESCE(SUM(vd.cantidad * COALESCE(pr.factor,1) * p.costo),0) AS costoEstimado,
                          COALESCE(SUM(vd.importe) - SUM(vd.cantidad * COALESCE(pr.factor,1) * p.costo),0) AS utilidad
                   FROM venta_detalle vd
                   JOIN ventas v ON v.id = vd.venta_id
                   JOIN productos p ON p.id = vd.producto_id
                   LEFT JOIN presentaciones pr ON pr.id = vd.presentacion_id
                   WHERE v.estado<>'cancelada' AND v.creado_en >= " + desde);
            return Results.Ok(new { rango = rango ?? "dia", rows, resumen });
        });

        // Mermas y ajustes.
        app.MapGet("/api/reportes/mermas", async (Db db, string? rango) =>
        {
            // Same fixed window fragments as the other range-based reports.
            var desde = rango switch { "semana" => "CURDATE() - INTERVAL 6 DAY", "mes" => "CURDATE() - INTERVAL 29 DAY", _ => "CURDATE()" };
            using var c = await db.OpenAsync();
            // Grouped like mermasPorDepartamento in the global cut, ordered by most units lost.
            var porDepartamento = await c.QueryAsync(@"
                SELECT COALESCE(NULLIF(TRIM(p.departamento),''), 'Sin departamento') AS departamento,
                          COUNT(*) AS movimientos, COALESCE(SUM(ABS(m.cantidad)),0) AS cantidad,
                          COALESCE(SUM(ABS(m.cantidad) * p.costo),0) AS costoEstimado
                   FROM inventario_movimientos m JOIN productos p ON p.id = m.producto_id
                   WHERE m.tipo IN ('merma','ajuste') AND m.cantidad < 0 AND m.creado_en >= " + desde + @"
                   GROUP BY 1 ORDER BY cantidad DESC");
            // Returns the 200 most recent qualifying movements. The movement's referencia is
            // exposed as motivo next to the product's current costo.
            var detalle = await c.QueryAsync(@"
                SELECT m.creado_en AS fecha, p.descripcion, m.tipo, m.cantidad,
                          m.referencia AS motivo, p.costo,
                          COALESCE(NULLIF(TRIM(p.departamento),''), 'Sin departamento') AS departamento
                   FROM inventario_movimientos m JOIN productos p ON p.id = m.producto_id
                   WHERE m.tipo IN ('merma','ajuste') AND m.cantidad < 0 AND m.creado_en >= " + desde + @"
                   ORDER BY m.creado_en DESC LIMIT 200");
            // A single totals row over the same filter as the breakdown above.
            var total = await c.QueryFirstOrDefaultAsync(@"
                SELECT COUNT(*) AS movimientos, COALESCE(SUM(ABS(m.cantidad)),0) AS cantidad,
                          COALESCE(SUM(ABS(m.cantidad) * p.costo),0) AS costoEstimado
                   FROM inventario_movimientos m JOIN productos p ON p.id = m.producto_id
                   WHERE m.tipo IN ('merma','ajuste') AND m.cantidad < 0 AND m.creado_en >= " + desde);
            return Results.Ok(new { rango = rango ?? "dia", porDepartamento, detalle, total });
        });

        // Salud del negocio: señales para el dueño que no vive en el mostrador.
        // Combina ventas, utilidad, rotación, inventario, mermas, caja y cartera
        // en un resumen ligero (todo son agregados, no hay listas grandes).
        app.MapGet("/api/reportes/salud", async (Db db, string? rango) =>
        {
            // The number of days in the window: 7, 30, or 1 for anything else.
            var dias = rango switch { "semana" => 7, "mes" => 30, _ => 1 };
            // The window starts at midnight dias − 1 days ago. For "mes" that is today − 29, the
            // same start as the CURDATE() − INTERVAL 29 DAY fragments above.
            var desde = DateTime.Today.AddDays(-(dias - 1));
            // The previous window has the same length and ends where the current one starts,
            // exclusive. For "semana" it runs from today − 13 up to today − 6.
            var prevDesde = desde.AddDays(-dias);
            var prevHasta = desde;

            // Every query below runs in its own try. A failure is logged and leaves null, 0 or an
            // empty list, so the other indicators are still returned.
            using var c = await db.OpenAsync();

            // Ventas del periodo: tickets, total e IVA.
            dynamic? resumen = null;
            try
            {
                // Besides tickets and total, it sums the subtotal and iva columns stored on each
                // sale. The window has no upper bound.
                resumen = await c.QueryFirstOrDefaultAsync(@"
                    SELECT COUNT(*) AS tickets, COALESCE(SUM(total),0) AS total,
                           COALESCE(SUM(subtotal),0) AS subtotal, COALESCE(SUM(iva),0) AS iva
                    FROM ventas WHERE estado<>'cancelada' AND creado_en >= @desde", new { desde });
            }
            catch (Exception ex) { Services.Logs.Omitido("Salud del negocio: resumen de ventas", ex); }

            // Mismo periodo inmediatamente anterior (para la comparación "vs").
            decimal prevTotal = 0;
            try
            {
                // Half-open range, so sales at prevHasta fall into the current window, not this
                // one.
                prevTotal = await c.ExecuteScalarAsync<decimal>(@"
                    SELECT COALESCE(SUM(total),0) FROM ventas
                    WHERE estado<>'cancelada' AND creado_en >= @prevDesde AND creado_en < @prevHasta",
                    new { prevDesde, prevHasta });
            }
            catch (Exception ex) { Services.Logs.Omitido("Salud del negocio: ventas del periodo anterior", ex); }

            // Tendencia diaria.
            IEnumerable<dynamic> serie = Array.Empty<dynamic>();
            try
            {
                // Only days with sales produce a row; a day with no sales is absent rather than
                // zero.
                serie = await c.QueryAsync(@"
                    SELECT DATE(creado_en) AS dia, COUNT(*) AS tickets, COALESCE(SUM(total),0) AS total
                    FROM ventas WHERE estado<>'cancelada' AND creado_en >= @desde
                    GROUP BY DATE(creado_en) ORDER BY dia", new { desde });
            }
            catch (Exception ex) { Services.Logs.Omitido("Salud del negocio: ventas por día", ex); }

            // Utilidad bruta = lo vendido menos lo que costó ese mismo producto.
            dynamic? utilidad = null;
            try
            {
                // Returns revenue and cost as separate sums, with cost scaled by the presentation
                // factor. Lines with no matching product are left out of both sums by the inner
                // JOIN.
                utilidad = await c.QueryFirstOrDefaultAsync(@"
                    SELECT COALESCE(SUM(vd.importe),0) AS ventas,
                           COALESCE(SUM(p.costo * vd.cantidad * COALESCE(pr.factor,1)),0) AS costo
                    FROM venta_detalle vd JOIN ventas v ON v.id = vd.venta_id
                    JOIN productos p ON p.id = vd.producto_id
                    LEFT JOIN presentaciones pr ON pr.id = vd.presentacion_id
                    WHERE v.estado<>'cancelada' AND v.creado_en >= @desde", new { desde });
            }
            catch (Exception ex) { Services.Logs.Omitido("Salud del negocio: utilidad", ex); }

            IEnumerable<dynamic> top = Array.Empty<dynamic>();
            try
            {
                // The eight descriptions with the highest importe in the window.
                top = await c.QueryAsync(@"
                    SELECT vd.descripcion, SUM(vd.cantidad) AS cantidad, SUM(vd.importe) AS importe
                    FROM venta_detalle vd JOIN ventas v ON v.id = vd.venta_id
                    WHERE v.estado<>'cancelada' AND v.creado_en >= @desde
                    GROUP BY vd.descripcion ORDER BY importe DESC LIMIT 8", new { desde });
            }
            catch (Exception ex) { Services.Logs.Omitido("Salud del negocio: más vendidos", ex); }

            // Rotación: con stock y sin una sola venta en el periodo.
            IEnumerable<dynamic> sinVenta = Array.Empty<dynamic>();
            try
            {
                // Active products that track stock (a null controla_stock counts as tracked) whose
                // id appears on no sale line since desde. At most 12 are returned, alphabetically.
                sinVenta = await c.QueryAsync(@"
                    SELECT descripcion FROM productos
                    WHERE activo=1 AND COALESCE(controla_stock,1)=1
                      AND id NOT IN (SELECT DISTINCT vd.producto_id FROM venta_detalle vd
                                     JOIN ventas v ON v.id=vd.venta_id WHERE v.creado_en >= @desde)
                    ORDER BY descripcion LIMIT 12", new { desde });
            }
            catch (Exception ex) { Services.Logs.Omitido("Salud del negocio: productos sin venta", ex); }

            // Inventario agregado (valor a precio costo y productos bajo mínimo).
            dynamic? inventario = null;
            try
            {
                // valor is existencia × costo summed over tracked products. bajos counts products
                // with a positive minimum and existencia at or below it. Example: existencia 2
                // with minimum 5 counts, while a minimum of 0 never counts.
                inventario = await c.QueryFirstOrDefaultAsync(@"
                    SELECT COALESCE(SUM(existencia * costo),0) AS valor,
                           COALESCE(SUM(CASE WHEN stock_minimo>0 AND existencia<=stock_minimo THEN 1 ELSE 0 END),0) AS bajos
                    FROM productos WHERE activo=1 AND COALESCE(controla_stock,1)=1");
            }
            catch (Exception ex) { Services.Logs.Omitido("Salud del negocio: valor del inventario", ex); }

            IEnumerable<dynamic> stockBajo = Array.Empty<dynamic>();
            try
            {
                // Ordered by existencia − stock_minimo ascending, so the largest shortfall comes
                // first. For example, 0 against 10 (−10) comes before 4 against 5 (−1).
                stockBajo = await c.QueryAsync(@"
                    SELECT descripcion, existencia, stock_minimo AS stockMinimo
                    FROM productos WHERE activo=1 AND COALESCE(controla_stock,1)=1
                      AND stock_minimo>0 AND existencia<=stock_minimo
                    ORDER BY (existencia - stock_minimo) ASC LIMIT 12");
            }
            catch (Exception ex) { Services.Logs.Omitido("Salud del negocio: productos bajo mínimo", ex); }

            // Mermas y ajustes del periodo (el costo perdido que el POS registró).
            dynamic? mermas = null;
            try
            {
                // Same negative merma/ajuste filter as the shrinkage report, valued at current
                // product cost.
                mermas = await c.QueryFirstOrDefaultAsync(@"
                    SELECT COUNT(*) AS movimientos, COALESCE(SUM(ABS(m.cantidad)*p.costo),0) AS valor
                    FROM inventario_movimientos m JOIN productos p ON p.id=m.producto_id
                    WHERE m.tipo IN ('merma','ajuste') AND m.cantidad<0 AND m.creado_en >= @desde", new { desde });
            }
            catch (Exception ex) { Services.Logs.Omitido("Salud del negocio: mermas y ajustes", ex); }

            // Caja: diferencias de corte del periodo.
            dynamic? caja = null;
            try
            {
                // Counts shifts closed since desde and sums their diferencia. Surpluses and
                // shortages offset each other; for example, +20 and −50 give −30.
                caja = await c.QueryFirstOrDefaultAsync(@"
                    SELECT COUNT(*) AS cortes, COALESCE(SUM(diferencia),0) AS diferencia
                    FROM turnos WHERE estado='cerrado' AND cerrado_en >= @desde", new { desde });
            }
            catch (Exception ex) { Services.Logs.Omitido("Salud del negocio: cortes de caja", ex); }

            // Cartera de clientes pendiente de cobrar.
            dynamic? cartera = null;
            try
            {
                // Not limited to the window: it counts every client whose current saldo is above
                // zero.
                cartera = await c.QueryFirstOrDefaultAsync(@"
                    SELECT COUNT(*) AS clientes, COALESCE(SUM(saldo),0) AS saldo
                    FROM clientes WHERE saldo > 0");
            }
            catch (Exception ex) { Services.Logs.Omitido("Salud del negocio: cartera de clientes", ex); }

            dynamic? cuentasPagar = null;
            try
            {
                // Counts every pending payable and sums its remaining saldo, regardless of date.
                cuentasPagar = await c.QueryFirstOrDefaultAsync(@"
                    SELECT COUNT(*) AS cuentas, COALESCE(SUM(saldo),0) AS pendiente
                    FROM cuentas_pagar WHERE estado='pendiente'");
            }
            catch (Exception ex) { Services.Logs.Omitido("Salud del negocio: cuentas por pagar", ex); }

            // Próximos vencimientos de cuentas por pagar (ordenado por fecha de
            // vencimiento, sin-vencimiento al final).
            IEnumerable<dynamic> cuentasPagarLista = Array.Empty<dynamic>();
            try
            {
                // vencimiento IS NULL sorts false before true, so dated accounts come first,
                // earliest due date first. Ties put the larger saldo first, and at most 20 rows
                // are returned.
                cuentasPagarLista = await c.QueryAsync(@"
                    SELECT proveedor, concepto, factura, saldo, vencimiento
                    FROM cuentas_pagar WHERE estado='pendiente'
                    ORDER BY vencimiento IS NULL, vencimiento ASC, saldo DESC LIMIT 20");
            }
            catch (Exception ex) { Services.Logs.Omitido("Salud del negocio: próximos vencimientos", ex); }

            // desde is returned as the DateTime start of the window, alongside dias so the client
            // can label the period.
            return Results.Ok(new
            {
                rango = rango ?? "dia",
                dias,
                desde,
                resumen,
                prevTotal,
                serie,
                utilidad,
                top,
                sinVenta,
                inventario,
                stockBajo,
                mermas,
                caja,
                cartera,
                cuentasPagar,
                cuentasPagarLista
            });
        });
    }
}
