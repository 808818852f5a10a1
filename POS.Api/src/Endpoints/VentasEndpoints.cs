/*
 * Exposes the sales HTTP routes under /api/ventas: registering a sale, reading one back,
 * cancelling it whole or by line quantities, and parking unfinished sales. Each route that changes
 * a sale opens a MySQL connection and a transaction and passes that transaction to every query, so
 * a validation failure or exception rolls back everything done so far. Registration runs in a
 * fixed order: sale header, then folio, then lines with stock deduction through the Existencias
 * service, then payments, then the customer credit balance. Cancellations lock the sale row,
 * restore stock with 'ajuste' movements and lower the credit balance. Paused sales are stored as a
 * JSON copy of their lines in a separate table, outside any transaction.
 */
using System.Data;
using System.Linq;
using Dapper;
using MySqlConnector;
using POS.Api.Data;
using POS.Api.Models;
using POS.Api.Services;
namespace POS.Api.Endpoints;

/// <summary>
/// Static holder for the MapVentas extension and the request record used by the paused-sale route.
/// </summary>
public static class VentasEndpoints
{
    /// <summary>
    /// Registers every route below on one group; call it once at startup on the application's route
    /// builder.
    /// </summary>
    public static void MapVentas(this IEndpointRouteBuilder app)
    {
        // All routes below are relative to this group, so "/" is /api/ventas itself.
        var g = app.MapGroup("/api/ventas");

        // ===== POST /api/ventas — registrar venta COMPLETA en una transacción =====
        g.MapPost("/", async (Db db, RegistrarVentaReq req) =>
        {
            // Rejects a null or empty line list before any totals are computed or a connection is
            // opened.
            if (req.Lineas == null || req.Lineas.Count == 0)
                return Results.BadRequest(new { mensaje = "La venta no tiene partidas." });

            // Cálculo de totales (servidor manda; el cliente solo informa)
            decimal subtotal = req.Lineas.Sum(r => Math.Round(r.Cantidad * r.PrecioUnit, 2));
            // Tax is fixed at zero, so the total is the subtotal minus the clamped discount.
            decimal iva = 0m;
            // The discount is clamped into [0, subtotal], so the total never goes negative: with
            // subtotal 100, a requested 150 becomes 100 and -5 becomes 0.
            decimal descuento = Math.Max(0, Math.Min(req.Descuento, subtotal));
            decimal total = subtotal + iva - descuento;

            // Sum of every payment amount, including any credit entry. It is used only for the
            // coverage check on sales without credit, where a 0.001 tolerance absorbs rounding
            // drift.
            decimal pagado = req.Pagos?.Sum(s => s.Monto) ?? 0m;
            // Amount actually collected by non-credit methods. A null Pagos list yields zero here
            // and in the two lines around it.
            decimal pagadoReal = req.Pagos?.Where(t => t.Metodo != "credito").Sum(u => u.Monto) ?? 0m;
            bool hayCredito = req.Pagos?.Any(x => x.Metodo == "credito") ?? false;
            // The credit portion is whatever the real payments leave uncovered, whatever amount
            // the client sent on the credit entry. With a total of 500 and 200 in cash, credit is
            // 300; with 600 in cash, credit is 0.
            decimal creditoMonto = hayCredito ? Math.Max(0m, total - pagadoReal) : 0m;

            // Sin crédito el cobro debe cubrir el total. Con crédito, lo que falta queda a cuenta del cliente.
            if (!hayCredito && pagado + 0.001m < total)
                return Results.BadRequest(new { mensaje = "Los pagos no cubren el total." });
            // A positive credit amount must be charged to a customer, so the sale is refused
            // before the database is touched when ClienteId is absent.
            if (creditoMonto > 0 && req.ClienteId is null)
                return Results.BadRequest(new { mensaje = "Venta a crédito requiere cliente." });

            // Connection and transaction are disposed when the handler returns, whichever path it
            // takes. Every query below passes tx, so the sale is saved in full or not at all.
            using var conn = (MySqlConnection)await db.OpenAsync();
            using var tx = await conn.BeginTransactionAsync();
            // Any exception from the steps below reaches the catch block. The transaction is
            // rolled back there and the exception message is returned as a problem response.
            try
            {
                // Estado de la venta: 'credito' si hay monto a cuenta, 'pagada' en caso contrario
                var estado = creditoMonto > 0 ? "credito" : "pagada";

                // 0. Entrega, nombre y contacto (domicilio)
                // 1. Folio-Caja-Consecutivo
                var entrega = req.Entrega == "domicilio" ? "domicilio" : "mostrador";
                // Reads the register name of the shift to prefix the folio. A missing shift or a
                // null column falls back to CAJA.
                var caja = await conn.ExecuteScalarAsync<string>(
                    "SELECT caja FROM turnos WHERE id=@TurnoId", new { req.TurnoId }, tx) ?? "CAJA";
                // Inserts the header with a NULL folio because the folio needs the generated id.
                // The batched SELECT LAST_INSERT_ID() returns that id on the same connection.
                long ventaId = await conn.ExecuteScalarAsync<long>(
                    @"INSERT INTO ventas (folio, turno_id, usuario_id, cliente_id,
                                          subtotal, iva, descuento, total, estado,
                                          entrega, cliente_nombre, telefono, direccion)
                      VALUES (NULL, @TurnoId, @UsuarioId, @ClienteId,
                              @subtotal, @iva, @descuento, @total, @estado,
                              @entrega, @ClienteNombre, @Telefono, @Direccion);
                      SELECT LAST_INSERT_ID();",
                    new { req.TurnoId, req.UsuarioId, req.ClienteId, subtotal, iva, descuento, total,
                          estado, entrega, req.ClienteNombre, req.Telefono, req.Direccion }, tx);
                // 2. Formar folio: caja-<id>
                var folio = $"{caja}-{ventaId}";
                // Writes the folio once the id is known: register C1 and id 42 give C1-42. The
                // folio is also passed to the stock service as the movement reference.
                await conn.ExecuteAsync(
                    "UPDATE ventas SET folio=@folio WHERE id=@id",
                    new { folio, id = ventaId }, tx);

                // 3 y 4. Partidas y descuento de inventario
                foreach (var l in req.Lineas)
                {
                    // Uses the same rounding as the subtotal, so the stored line amounts add up to
                    // the header subtotal.
                    var importe = Math.Round(l.Cantidad * l.PrecioUnit, 2);
                    await conn.ExecuteAsync(
                        @"INSERT INTO venta_detalle
                            (venta_id, producto_id, presentacion_id, descripcion,
                             cantidad, precio_unit, importe)
                          VALUES (@ventaId, @ProductoId, @PresentacionId, @Descripcion,
                                  @Cantidad, @PrecioUnit, @importe)",
                        new { ventaId, l.ProductoId, l.PresentacionId, l.Descripcion,
                              l.Cantidad, l.PrecioUnit, importe }, tx);

                    // El descuento de existencias lo hace el servicio.
                    var st = await Services.Existencias.DescontarPorVentaAsync(
                        conn, tx, l.ProductoId, l.PresentacionId, l.Cantidad, folio, req.UsuarioId);
                    // When the service reports too little stock, the whole transaction is undone,
                    // including the header and earlier lines. The message reports the available
                    // and requested quantities.
                    if (!st.Alcanza)
                    {
                        await tx.RollbackAsync();
                        return Results.BadRequest(new { mensaje =
                            $"Stock insuficiente: {l.Descripcion} (disponible {st.Disponible}, solicitado {st.Solicitado}). Ajusta o retira la partida." });
                    }
                }

                // 5. Pagos
                decimal recibidoEfectivo = 0, montoEfectivo = 0;
                // A null Pagos list inserts no rows. That only passes validation when the total is
                // at most 0.001, for example a fully discounted sale.
                foreach (var p in req.Pagos ?? [])
                {
                    // A credit entry is stored with the computed creditoMonto rather than the
                    // amount sent by the client, so its row matches the amount added to the
                    // balance below.
                    await conn.ExecuteAsync(
                        @"INSERT INTO pagos (venta_id, metodo, monto, recibido, referencia)
                          VALUES (@ventaId, @Metodo, @Monto, @Recibido, @Referencia)",
                        new { ventaId, p.Metodo, Monto = p.Metodo == "credito" ? creditoMonto : p.Monto, p.Recibido, p.Referencia }, tx);
                    // Accumulates cash amounts and money tendered to compute change. When Recibido
                    // is null the amount itself counts as tendered, which gives zero change for
                    // that entry.
                    if (p.Metodo == "efectivo") { montoEfectivo += p.Monto; recibidoEfectivo += p.Recibido ?? p.Monto; }
                }

                // 6. Crédito — saldo del cliente (con control de límite)
                if (creditoMonto > 0 && req.ClienteId.HasValue)
                {
                    // FOR UPDATE locks the customer row until commit, so concurrent credit sales
                    // for the same customer check the limit against the current balance.
                    var cli = await conn.QueryFirstOrDefaultAsync(
                        "SELECT saldo, limite_credito FROM clientes WHERE id=@cid FOR UPDATE", new { cid = req.ClienteId }, tx);
                    // A missing customer undoes the whole sale, including the stock already
                    // deducted.
                    if (cli == null)
                    {
                        await tx.RollbackAsync();
                        return Results.BadRequest(new { mensaje = "Cliente no encontrado para la venta a crédito." });
                    }
                    // The dynamic columns are converted to decimal before they are compared with
                    // the credit amount.
                    decimal saldoActual = Convert.ToDecimal(cli.saldo);
                    decimal limite = Convert.ToDecimal(cli.limite_credito);
                    // A limit of zero or less skips the check. Example: limit 1000, balance 800
                    // and credit 300 give 1100 > 1000, so the sale is refused and the message asks
                    // for the 100 excess by another method.
                    if (limite > 0 && saldoActual + creditoMonto > limite)
                    {
                        await tx.RollbackAsync();
                        var exceso = (saldoActual + creditoMonto) - limite;
                        return Results.BadRequest(new
                        {
                            mensaje = $"La venta rebasa el límite de crédito del cliente (límite ${limite:N2}, saldo actual ${saldoActual:N2}). Cobra ${exceso:N2} con otra forma de pago (efectivo/tarjeta)."
                        });
                    }
                    // Adds the credit to the balance in the same transaction as the sale.
                    await conn.ExecuteAsync(
                        "UPDATE clientes SET saldo = saldo + @m WHERE id=@cid",
                        new { m = creditoMonto, cid = req.ClienteId }, tx);
                }

                await tx.CommitAsync();
                // Change is computed after commit and only from cash entries, clamped at zero: 500
                // in cash with 600 tendered returns 100.
                var cambio = Math.Max(0, recibidoEfectivo - montoEfectivo);
                // The result carries the new id, the folio and the total computed by the server,
                // not by the client.
                return Results.Ok(new VentaResultado(ventaId, folio, total, cambio));
            }
            catch (Exception ex)
            {
                await tx.RollbackAsync();
                return Results.Problem("Error al registrar la venta: " + ex.Message);
            }
        });

        // ===== GET /api/ventas/{id} =====
        g.MapGet("/{id:long}", async (Db db, long id) =>
        {
            // Read-only lookup without a transaction. It returns 404 when the header row is
            // missing; otherwise it returns the raw header, detail and payment rows.
            using var c = await db.OpenAsync();
            var venta = await c.QueryFirstOrDefaultAsync("SELECT * FROM ventas WHERE id=@id", new { id });
            if (venta == null) return Results.NotFound();
            var lineas = await c.QueryAsync("SELECT * FROM venta_detalle WHERE venta_id=@id", new { id });
            var pagos = await c.QueryAsync("SELECT * FROM pagos WHERE venta_id=@id", new { id });
            return Results.Ok(new { venta, lineas, pagos });
        });

        // ===== POST /api/ventas/{id}/cancelar — cancela la venta COMPLETA
        //        (todas las partidas), repone inventario, revierte crédito.
        g.MapPost("/{id:long}/cancelar", async (Db db, long id, CancelarVentaReq req) =>
        {
            // Full cancellation: the whole sale is reversed within one transaction.
            using var conn = (MySqlConnection)await db.OpenAsync();
            using var tx = await conn.BeginTransactionAsync();
            try
            {
                // Locks the sale row, so two concurrent cancellations cannot both pass the state
                // check below.
                var v = await conn.QueryFirstOrDefaultAsync(
                    "SELECT folio, total, estado, cliente_id FROM ventas WHERE id=@id FOR UPDATE", new { id }, tx);
                if (v == null) { await tx.RollbackAsync(); return Results.NotFound(); }
                string estado = v.estado;
                // A second cancellation is refused, which keeps stock and balance from being
                // restored twice.
                if (estado == "cancelada")
                {
                    await tx.RollbackAsync();
                    return Results.BadRequest(new { mensaje = "La venta ya está cancelada." });
                }

                // A null folio becomes an empty string, so the movement reference can still be
                // built.
                string folio = (string)(v.folio ?? "");

                // ---- Reponer inventario de todas las partidas ----
                var lineas = await conn.QueryAsync(
                    "SELECT producto_id, presentacion_id, cantidad FROM venta_detalle WHERE venta_id=@id", new { id }, tx);
                foreach (var l in lineas)
                {
                    // Detail quantities are in presentation units. The factor converts them to
                    // base units and defaults to 1 when there is no presentation or no factor: 3
                    // boxes with factor 12 restore 36 units.
                    decimal factor = l.presentacion_id == null ? 1m :
                        await conn.ExecuteScalarAsync<decimal?>(
                            "SELECT factor FROM presentaciones WHERE id=@p", new { p = (int)l.presentacion_id }, tx) ?? 1m;
                    decimal baseQty = (decimal)l.cantidad * factor;
                    // A null controla_stock counts as stock-controlled. Any value other than 1
                    // skips the stock restore and its movement.
                    int ctrl = await conn.ExecuteScalarAsync<int>(
                        "SELECT COALESCE(controla_stock,1) FROM productos WHERE id=@pid", new { pid = (int)l.producto_id }, tx);

                    if (ctrl == 1)
                    {
                        await conn.ExecuteAsync(
                            "UPDATE productos SET existencia = existencia + @q WHERE id=@pid",
                            new { q = baseQty, pid = (int)l.producto_id }, tx);
                        // Records the restore as an 'ajuste' movement that references the folio
                        // and is attributed to the user in the request.
                        await conn.ExecuteAsync(
                            @"INSERT INTO inventario_movimientos (producto_id, tipo, cantidad, referencia, usuario_id)
                          VALUES (@pid, 'ajuste', @q, @referencia, @uid)",
                            new { pid = (int)l.producto_id, q = baseQty, referencia = "cancelacion " + folio, uid = req.UsuarioId }, tx);
                    }
                }

                // ---- Venta a crédito: se descuenta del saldo lo que no se cobró con otro método ----
                if (v.cliente_id != null && estado == "credito")
                {
                    // Only the part not paid by other methods was charged to the balance: a total
                    // of 500 with 200 in cash reverts 300.
                    decimal pagadoOtros = await conn.ExecuteScalarAsync<decimal>(
                        "SELECT COALESCE(SUM(monto),0) FROM pagos WHERE venta_id=@id AND metodo<>'credito'", new { id }, tx);
                    decimal aRevertir = Math.Max(0m, (decimal)v.total - pagadoOtros);
                    // GREATEST(0, …) floors the balance at zero when subtracting.
                    await conn.ExecuteAsync(
                        "UPDATE clientes SET saldo = GREATEST(0, saldo - @m) WHERE id=@cid",
                        new { m = aRevertir, cid = (int)v.cliente_id }, tx);
                }

                // The sale is marked cancelled last, inside the same transaction as the stock and
                // balance changes.
                await conn.ExecuteAsync(
                    "UPDATE ventas SET estado='cancelada' WHERE id=@id", new { id }, tx);

                await tx.CommitAsync();
                return Results.Ok(new { ok = true });
            }
            catch (Exception ex)
            {
                await tx.RollbackAsync();
                return Results.Problem(ex.Message);
            }
        });

        // ===== POST /api/ventas/{id}/cancelar-lineas — cancela cantidades de partidas
        //        indicadas, repone inventario y ajusta pagos y crédito.
        // Solo se cancela lo que falta: si ya se cancelaron cantidades antes, se ignoran.
        g.MapPost("/{id:long}/cancelar-lineas", async (Db db, TokenStore store, HttpContext http, long id, CancelarLineasReq req) =>
        {
            // Partial cancellation: the items give detail ids and quantities to cancel from this
            // sale.
            if (req.Lineas == null || req.Lineas.Count == 0)
                return Results.BadRequest(new { mensaje = "No hay artículos para cancelar." });

            using var conn = (MySqlConnection)await db.OpenAsync();
            using var tx = await conn.BeginTransactionAsync();
            try
            {
                // Locks the sale row for the rest of the transaction. The shift id read here
                // drives the permission check below.
                var v = await conn.QueryFirstOrDefaultAsync(
                    "SELECT folio, subtotal, total, estado, cliente_id, turno_id FROM ventas WHERE id=@id FOR UPDATE", new { id }, tx);
                if (v == null) { await tx.RollbackAsync(); return Results.NotFound(); }
                string estado = v.estado;
                if (estado == "cancelada")
                {
                    await tx.RollbackAsync();
                    return Results.BadRequest(new { mensaje = "La venta ya está cancelada." });
                }
                // El rol es el de la sesión que llama (X-POS-Token), no el del usuarioId que manda el cliente.
                store.Validar(http.Request.Headers["X-POS-Token"].FirstOrDefault()!, out var sesion);
                // If no session is resolved, the query parameter is null, no row matches and the
                // caller is treated as cajero.
                string rolU = await conn.ExecuteScalarAsync<string>(
                    "SELECT rol FROM usuarios WHERE id=@u", new { u = sesion?.UserId }, tx) ?? "cajero";
                // Non-admins may only adjust sales whose shift is still open. Any other state, or
                // a missing shift, is refused.
                if (rolU != "admin")
                {
                    var estadoTurno = await conn.ExecuteScalarAsync<string>(
                        "SELECT estado FROM turnos WHERE id=@t", new { t = (int)v.turno_id }, tx);
                    if (estadoTurno != "abierto")
                    {
                        await tx.RollbackAsync();
                        return Results.BadRequest(new { mensaje =
                            "La venta es de un turno ya cerrado. Pide a un administrador que la ajuste." });
                    }
                }

                string folio = (string)(v.folio ?? "");
                // Adds up the money value of every quantity cancelled across all items.
                decimal reembolso = 0m;

                // ---- Cancelar cada línea indicada por su cantidad solicitada (max cantidad vigente) ----
                foreach (var item in req.Lineas)
                {
                    // Items with a quantity of zero or less are skipped silently, not rejected.
                    if (item.Cantidad <= 0) continue;
                    // The detail row must belong to this sale. An unknown or foreign DetalleId
                    // rolls back the changes already made for earlier items.
                    var d = await conn.QueryFirstOrDefaultAsync(
                        @"SELECT producto_id, presentacion_id, cantidad, precio_unit, cancelada_cantidad
                          FROM venta_detalle WHERE id=@d AND venta_id=@id", new { d = item.DetalleId, id }, tx);
                    if (d == null)
                    {
                        await tx.RollbackAsync();
                        return Results.BadRequest(new { mensaje = "Partida no encontrada en la venta." });
                    }
                    // Each cancellation subtracts from cantidad, so it holds the quantity still
                    // active.
                    decimal vigente = (decimal)d.cantidad;   // ya excluye lo cancelado antes
                    // The request is capped at the active quantity: asking for 5 of a line with 3
                    // active cancels 3, and a fully cancelled line contributes nothing.
                    decimal cancelar = Math.Min(item.Cantidad, vigente);
                    if (cancelar <= 0) continue;

                    // Converts presentation units to base units, as in the full cancellation.
                    decimal factor = d.presentacion_id == null ? 1m :
                        await conn.ExecuteScalarAsync<decimal?>(
                            "SELECT factor FROM presentaciones WHERE id=@p", new { p = (int)d.presentacion_id }, tx) ?? 1m;
                    int ctrl = await conn.ExecuteScalarAsync<int>(
                        "SELECT COALESCE(controla_stock,1) FROM productos WHERE id=@pid", new { pid = (int)d.producto_id }, tx);

                    if (ctrl == 1)
                    {
                        // Stock is restored in base units and logged as a 'devolucion' movement.
                        decimal baseQty = cancelar * factor;
                        await conn.ExecuteAsync(
                            "UPDATE productos SET existencia = existencia + @q WHERE id=@pid",
                            new { q = baseQty, pid = (int)d.producto_id }, tx);
                        await conn.ExecuteAsync(
                            @"INSERT INTO inventario_movimientos (producto_id, tipo, cantidad, referencia, usuario_id)
                              VALUES (@pid, 'ajuste', @q, @referencia, @uid)",
                            new { pid = (int)d.producto_id, q = baseQty, referencia = "devolucion " + folio, uid = req.UsuarioId }, tx);
                    }
                    decimal precio = (decimal)d.precio_unit;
                    // The refund is priced at the stored unit price: 2 × 15.50 = 31.00.
                    decimal monto = Math.Round(cancelar * precio, 2);
                    reembolso += monto;

                    // Example: with 5 active and 2 cancelled, cantidad becomes 3, importe becomes
                    // 3 × the price, and cancelada_cantidad grows by 2.
                    decimal restante = vigente - cancelar;
                    var nuevoImporte = Math.Round(restante * precio, 2);
                    var nuevaCancelada = (decimal)d.cancelada_cantidad + cancelar;
                    await conn.ExecuteAsync(
                        "UPDATE venta_detalle SET cantidad=@cant, importe=@imp, cancelada_cantidad=@canc WHERE id=@d",
                        new { cant = restante, imp = nuevoImporte, canc = nuevaCancelada, d = item.DetalleId }, tx);
                }

                // A zero refund, for example when every item was skipped or already fully
                // cancelled, rolls back and reports that nothing was cancelled.
                if (reembolso <= 0)
                {
                    await tx.RollbackAsync();
                    return Results.BadRequest(new { mensaje = "No se canceló ninguna cantidad válida." });
                }

                // ---- Recalcular totales de la venta con lo que queda vigente ----
                await conn.ExecuteAsync(
                    "UPDATE ventas SET subtotal = GREATEST(0, subtotal - @r), total = GREATEST(0, total - @r) WHERE id=@id",
                    new { r = reembolso, id }, tx);

                // The part of the refund still to be taken off the payment rows.
                decimal restanteAdj = reembolso;

                // Si hay cliente, primero se reduce lo cobrado a crédito y su saldo
                // (lo que el cliente de hecho nunca pagó).
                if (v.cliente_id != null)
                {
                    // Credit is reduced first. For a refund of 300 with 200 on credit, the credit
                    // rows and the customer balance drop by 200 and 100 remains.
                    var pgCred = await conn.ExecuteScalarAsync<decimal>(
                        "SELECT COALESCE(SUM(monto),0) FROM pagos WHERE venta_id=@id AND metodo='credito'", new { id }, tx);
                    if (pgCred > 0)
                    {
                        var aplicado = Math.Min(restanteAdj, pgCred);
                        // The subtraction is applied to each credit row of the sale, floored at
                        // zero.
                        await conn.ExecuteAsync(
                            "UPDATE pagos SET monto = GREATEST(0, monto - @m) WHERE venta_id=@id AND metodo='credito'",
                            new { m = aplicado, id }, tx);
                        await conn.ExecuteAsync(
                            "UPDATE clientes SET saldo = GREATEST(0, saldo - @m) WHERE id=@cid",
                            new { m = aplicado, cid = (int)v.cliente_id }, tx);
                        restanteAdj -= aplicado;
                    }
                }

                // Si aún queda, reducir otros métodos de pago.
                foreach (var met in new[] { "efectivo", "tarjeta", "transferencia" })
                {
                    // The rest of the refund comes off cash, then card, then transfer. For each
                    // method it takes only the oldest row, by id, that still has a positive
                    // amount.
                    if (restanteAdj <= 0) break;
                    var pg = await conn.QueryFirstOrDefaultAsync(
                        "SELECT id, monto FROM pagos WHERE venta_id=@id AND metodo=@m AND monto>0 ORDER BY id LIMIT 1",
                        new { id, m = met }, tx);
                    if (pg == null) continue;
                    // Never takes more than the row holds, so a payment row does not go below zero
                    // here.
                    var aplicado = Math.Min(restanteAdj, (decimal)pg.monto);
                    await conn.ExecuteAsync(
                        "UPDATE pagos SET monto = monto - @b WHERE id=@pid",
                        new { b = aplicado, pid = (long)pg.id }, tx);
                    restanteAdj -= aplicado;
                }

                // ---- ¿Toda la venta fue cancelada? entonces se marca como tal ----
                decimal totalVigente = await conn.ExecuteScalarAsync<decimal>(
                    "SELECT COALESCE(SUM(cantidad),0) FROM venta_detalle WHERE venta_id=@id", new { id }, tx);
                // When no active quantity is left on any line, the sale becomes cancelled.
                // Otherwise it keeps its state with reduced totals.
                if (totalVigente <= 0)
                {
                    await conn.ExecuteAsync(
                        "UPDATE ventas SET estado='cancelada' WHERE id=@id", new { id }, tx);
                }

                await tx.CommitAsync();
                // The response includes the refunded amount, so the caller can pay it back.
                return Results.Ok(new { ok = true, reembolso });
            }
            catch (Exception ex)
            {
                await tx.RollbackAsync();
                return Results.Problem(ex.Message);
            }
        });

        // ===== Ventas pausadas (a la espera de un cliente) =====

        g.MapPost("/pausadas", async (Db db, PausarVentaReq req) =>
        {
            // Parking a sale requires at least one line. Nothing here touches stock or payments.
            if (req.Lineas == null || req.Lineas.Count == 0)
                return Results.BadRequest(new { mensaje = "No hay partidas que pausar." });
            using var conn = await db.OpenAsync();
            // The total is computed on the server with the same per-line rounding as a registered
            // sale.
            decimal total = req.Lineas.Sum(l => Math.Round(l.Cantidad * l.PrecioUnit, 2));
            // Lines are stored as camelCase JSON, and the listing route returns this text as
            // lineas.
            var lineasJson = System.Text.Json.JsonSerializer.Serialize(req.Lineas,
                new System.Text.Json.JsonSerializerOptions { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase });
            // A single insert needs no transaction. LAST_INSERT_ID returns the new id, and a null
            // name is stored as an empty string.
            long id = await conn.ExecuteScalarAsync<long>(
                @"INSERT INTO ventas_pausadas (caja, usuario_id, nombre, lineas, total)
                  VALUES (@Caja, @UsuarioId, @Nombre, @json, @total);
                  SELECT LAST_INSERT_ID();",
                new { req.Caja, req.UsuarioId, Nombre = req.Nombre ?? "", json = lineasJson, total });
            return Results.Ok(new { id });
        });

        // Without caja, the @caja IS NULL branch lists every register. Rows come newest first,
        // capped at 50, and the left join keeps rows whose user is missing.
        g.MapGet("/pausadas", async (Db db, string? caja) =>
        {
            using var conn = await db.OpenAsync();
            var filas = await conn.QueryAsync(
                @"SELECT p.id, p.caja, p.nombre, p.total, p.lineas, p.creado_en AS creadoEn,
                         u.nombre AS usuario
                  FROM ventas_pausadas p LEFT JOIN usuarios u ON u.id = p.usuario_id
                  WHERE (@caja IS NULL OR p.caja = @caja)
                  ORDER BY p.creado_en DESC LIMIT 50",
                new { caja });
            return Results.Ok(filas);
        });

        // Deletes by id and reports ok even when no row matched.
        g.MapDelete("/pausadas/{id:long}", async (Db db, long id) =>
        {
            using var conn = await db.OpenAsync();
            await conn.ExecuteAsync("DELETE FROM ventas_pausadas WHERE id=@id", new { id });
            return Results.Ok(new { ok = true });
        });
    }
    /// <summary>
    /// Body of POST /pausadas. Nombre is optional, and Caja is the value the listing route filters
    /// on.
    /// </summary>
    public record PausarVentaReq(string Caja, int UsuarioId, string? Nombre, List<VentaLineaReq> Lineas);
}
