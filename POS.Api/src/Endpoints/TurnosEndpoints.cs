/*
 * Registers the cash-register shift endpoints under /api/turnos: listing recent shifts, reading a
 * register's open shift, opening and closing shifts, and recording or listing manual cash
 * movements. Each handler opens its own connection from Db and queries it with Dapper. Opening and
 * closing each run inside one transaction. Closing combines the initial float, cash sale payments,
 * cash abonos and movements into an expected amount, stores the difference against the counted
 * cash, and sends a report by mail only after commit.
 */
using Dapper;
using POS.Api.Data;
using POS.Api.Models;
using POS.Api.Services;
using MySqlConnector;

namespace POS.Api.Endpoints;

public static class TurnosEndpoints
{
    public static void MapTurnos(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api/turnos");

        // caja is optional; when null the WHERE clause matches every register, so this returns the
        // 30 highest-id shifts overall, newest first.
        g.MapGet("/recientes", async (Db db, string? caja) =>
        {
            using var cn = await db.OpenAsync();
            var t = await cn.QueryAsync(@"SELECT t.id, t.caja, t.estado, t.fondo_inicial AS fondoInicial,
                         t.abierto_en AS abiertoEn, t.cerrado_en AS cerradoEn,
                         t.total_efectivo AS totalEfectivo, t.diferencia,
                         u.nombre AS usuario
                  FROM turnos t JOIN usuarios u ON u.id = t.usuario_id
                  WHERE (@caja IS NULL OR t.caja = @caja)
                  ORDER BY t.id DESC LIMIT 30", new { caja });
            return Results.Ok(t);
        });

        // The amount is always stored positive and the direction lives in tipo; closing subtracts
        // the 'salida' sum, so a negative Monto would invert the meaning and is rejected here.
        g.MapPost("/{id:int}/movimiento", async (Db db, int id, MovimientoCajaReq r) => {
            if (r.Monto <= 0) return Results.BadRequest(new { error = "El monto del movimiento debe ser mayor a cero." });
            // Trimming and lowercasing make " Salida " become "salida", while a null Tipo becomes
            // "" and fails the check below.
            var tipo = (r.Tipo ?? "").Trim().ToLowerInvariant();
            if (tipo != "entrada" && tipo != "salida") return Results.BadRequest(new { error = "Tipo de movimiento inválido (debe ser 'entrada' o 'salida')." });
            using var cn = await db.OpenAsync();
            await cn.ExecuteAsync(@"INSERT INTO movimientos_caja (turno_id, tipo, monto, motivo, usuario_id)
                  VALUES (@id, @tipo, @Monto, @Motivo, @UsuarioId)", new { id, tipo, r.Monto, r.Motivo, r.UsuarioId });
            return Results.Ok(new { ok = true });
        });

        g.MapGet("/{id:int}/movimientos", async (Db db, int id) => {
            using var cn = await db.OpenAsync();
            // The LEFT JOIN keeps movements whose usuario_id matches no user, with usuario
            // returned as null.
            var rows = await cn.QueryAsync(@"SELECT m.tipo, m.monto, m.motivo, m.creado_en AS creadoEn, u.nombre AS usuario
                  FROM movimientos_caja m LEFT JOIN usuarios u ON u.id=m.usuario_id
                  WHERE m.turno_id=@id ORDER BY m.id DESC", new { id });
            return Results.Ok(rows);
        });

        // caja is a non-nullable parameter, so the request must supply it; any database error
        // becomes a 500 problem response carrying the exception message.
        g.MapGet("/actual", async (Db db, string caja) =>
        {
            try
            {
                using var cn = await db.OpenAsync();
                var t = await cn.QueryFirstOrDefaultAsync(
                    @"SELECT id, usuario_id AS UsuarioId, caja,
                             fondo_inicial AS FondoInicial, abierto_en AS AbiertoEn
                      FROM turnos
                      WHERE caja = @caja AND estado = 'abierto'
                      ORDER BY id DESC LIMIT 1", new { caja });
                // 204 means the register has no open shift; if several were open, the highest id
                // wins.
                return t is null ? Results.NoContent() : Results.Ok(t);
            }
            catch (Exception ex) { return Results.Problem("Error al consultar turno actual: " + ex.Message); }
        });

        g.MapPost("/abrir", async (Db db, AbrirTurnoReq req) =>
        {
            if (string.IsNullOrWhiteSpace(req.Caja))
                return Results.BadRequest(new { error = "La caja es obligatoria." });

            // The cast assumes Db hands back a MySqlConnection and throws InvalidCastException
            // otherwise.
            using var cn = (MySqlConnection)await db.OpenAsync();
            using var tx = await cn.BeginTransactionAsync();
            try
            {
                // FOR UPDATE requests locks on matching open rows within this transaction, so a
                // concurrent open for the same register waits on the check rather than passing it
                // at the same time.
                var existe = await cn.ExecuteScalarAsync<long>(
                    "SELECT COUNT(*) FROM turnos WHERE caja=@Caja AND estado='abierto' FOR UPDATE",
                    req, tx);
                if (existe > 0)
                {
                    await tx.RollbackAsync();
                    return Results.Conflict(new { error = "Ya hay un turno abierto en esta caja." });
                }

                // The INSERT produces no result set, so the scalar read is LAST_INSERT_ID from the
                // same batch and connection, which yields this row's id; UsuarioId, Caja and
                // FondoInicial bind from req by name.
                var id = await cn.ExecuteScalarAsync<long>(
                    @"INSERT INTO turnos (usuario_id, caja, fondo_inicial, estado)
                      VALUES (@UsuarioId, @Caja, @FondoInicial, 'abierto');
                      SELECT LAST_INSERT_ID();", req, tx);

                await tx.CommitAsync();
                return Results.Ok(new { id });
            }
            catch (MySqlException mex) when (mex.Number == 1062)
            {
                await tx.RollbackAsync();
                return Results.Conflict(new { error = "Ya hay un turno abierto en esta caja (validación de BD)." });
            }
            catch (Exception ex)
            {
                await tx.RollbackAsync();
                return Results.Problem("Error al abrir turno: " + ex.Message);
            }
        });

        g.MapPost("/{id:int}/cerrar", async (Db db, int id, CerrarTurnoReq req) =>
        {
            using var cn = (MySqlConnection)await db.OpenAsync();
            using var tx = await cn.BeginTransactionAsync();
            try
            {
                // Only cash payments count, and payments on cancelled sales are excluded.
                var esperado = await cn.ExecuteScalarAsync<decimal>(
                    @"SELECT COALESCE(SUM(pg.monto),0)
                      FROM pagos pg
                      JOIN ventas v ON v.id = pg.venta_id
                      WHERE v.turno_id = @id AND pg.metodo = 'efectivo'
                        AND v.estado <> 'cancelada'", new { id }, tx);

                var fondo = await cn.ExecuteScalarAsync<decimal>(
                    "SELECT fondo_inicial FROM turnos WHERE id=@id", new { id }, tx);

                // Ajustar por movimientos de caja (entradas/salidas manuales registradas durante el turno)
                decimal entradas = 0, salidas = 0;
                // If either movement query fails, the failure is logged through Logs.Omitido, the
                // totals stay at 0, and the close continues.
                try
                {
                    entradas = await cn.ExecuteScalarAsync<decimal>(
                        "SELECT COALESCE(SUM(monto),0) FROM movimientos_caja WHERE turno_id=@id AND tipo='entrada'", new { id }, tx);
                    salidas = await cn.ExecuteScalarAsync<decimal>(
                        "SELECT COALESCE(SUM(monto),0) FROM movimientos_caja WHERE turno_id=@id AND tipo='salida'", new { id }, tx);
                } catch (Exception ex) { Logs.Omitido("Cierre de turno: entradas/salidas de caja", ex); }

                // Pagos de fiado recibidos en efectivo durante el turno (entran a la caja)
                decimal abonos = 0;
                try
                {
                    abonos = await cn.ExecuteScalarAsync<decimal>(
                        "SELECT COALESCE(SUM(monto),0) FROM abonos WHERE turno_id=@id AND metodo='efectivo'", new { id }, tx);
                } catch (Exception ex) { Logs.Omitido("Cierre de turno: abonos en efectivo", ex); }

                // Example: float 500, cash sales 1200, abonos 100, entradas 50, salidas 200 gives
                // 1650 expected; counting 1640 gives diferencia -10, a shortfall.
                var totalEsperado = fondo + esperado + abonos + entradas - salidas;
                var diferencia = req.TotalEfectivo - totalEsperado;

                // Matching only estado='abierto' means a second close, or an unknown id, updates
                // zero rows and is rolled back below instead of overwriting stored totals.
                var filas = await cn.ExecuteAsync(
                    @"UPDATE turnos
                      SET estado='cerrado', cerrado_en=NOW(),
                          total_efectivo=@Efectivo, total_esperado=@Esperado, diferencia=@Dif
                      WHERE id=@id AND estado='abierto'",
                    new { id, Efectivo = req.TotalEfectivo, Esperado = totalEsperado, Dif = diferencia }, tx);

                if (filas == 0)
                {
                    await tx.RollbackAsync();
                    return Results.BadRequest(new { error = "El turno ya está cerrado o no existe." });
                }

                // Committing before the mail is sent keeps a mail failure from undoing the close;
                // that failure only shows up as "error: ..." in CorreoCorte.
                await tx.CommitAsync();

                // Reporte de corte por correo (fuera de la transacción; no bloquea el cierre)
                string correo;
                try { correo = await CorreoService.EnviarCorteAsync(db, id); }
                catch (Exception ex) { correo = "error: " + ex.Message; }

                return Results.Ok(new { EsperadoEnCaja = totalEsperado, Diferencia = diferencia, CorreoCorte = correo });
            }
            catch (Exception ex)
            {
                await tx.RollbackAsync();
                return Results.Problem("Error al cerrar turno: " + ex.Message);
            }
        });
    }
}
