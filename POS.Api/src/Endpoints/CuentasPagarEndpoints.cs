/*
 * Exposes the /api/cuentas-pagar endpoints for amounts owed to suppliers: listing, a pending
 * total, detail with its payments, creation, payments and cancellation. Each handler opens its own
 * connection from Db and runs Dapper queries against cuentas_pagar and cuentas_pagar_abonos. A new
 * account starts with saldo equal to monto, and the insert does not set estado. Payments lower
 * saldo inside a transaction that locks the row, and estado becomes 'pagado' once saldo reaches
 * zero. Only pending accounts accept payments or cancellation.
 */
using Dapper;
using MySqlConnector;
using POS.Api.Data;

namespace POS.Api.Endpoints;

/// <summary>Cuentas por pagar (a proveedores).</summary>
public static class CuentasPagarEndpoints
{
    public static void MapCuentasPagar(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api/cuentas-pagar");

        // With no estado every account is returned. Pending accounts sort first, then those with a
        // due date from earliest to latest, then those without one, with the newest id first on
        // ties.
        g.MapGet("/", async (Db db, string? estado) =>
        {
            using var cn = await db.OpenAsync();
            var rows = await cn.QueryAsync(@"SELECT id, proveedor, concepto, factura, monto, saldo, estado,
                         vencimiento, notas, creado_en AS creadoEn
                  FROM cuentas_pagar
                  WHERE (@estado IS NULL OR estado=@estado)
                  ORDER BY (estado='pendiente') DESC, vencimiento IS NULL, vencimiento ASC, id DESC",
                new { estado });
            return Results.Ok(rows);
        });

        g.MapGet("/resumen", async (Db db) =>
        {
            using var cn = await db.OpenAsync();
            // COUNT without GROUP BY always yields one row, and COALESCE turns the SUM of no rows
            // into 0, so the fallback below is only a guard.
            var resumen = await cn.QueryFirstOrDefaultAsync(@"SELECT COUNT(*) AS cuentas, COALESCE(SUM(saldo),0) AS pendiente
                  FROM cuentas_pagar WHERE estado='pendiente'");
            return Results.Ok(resumen ?? new { cuentas = 0, pendiente = 0m });
        });

        g.MapGet("/{id:long}", async (Db db, long id) =>
        {
            using var cn = await db.OpenAsync();
            var cuenta = await cn.QueryFirstOrDefaultAsync("SELECT * FROM cuentas_pagar WHERE id=@id", new { id });
            if (cuenta == null) return Results.NotFound();
            var abonos = await cn.QueryAsync(@"SELECT a.id, a.monto, a.factura, a.metodo, a.notas,
                         a.creado_en AS creadoEn, u.nombre AS usuario
                  FROM cuentas_pagar_abonos a LEFT JOIN usuarios u ON u.id=a.usuario_id
                  WHERE a.cuenta_id=@id ORDER BY a.id DESC", new { id });
            return Results.Ok(new { cuenta, abonos });
        });

        g.MapPost("/", async (Db db, CuentaReq r) =>
        {
            if (string.IsNullOrWhiteSpace(r.Proveedor)) return Results.BadRequest("El proveedor es obligatorio.");
            if (r.Monto <= 0) return Results.BadRequest("El monto debe ser mayor a 0.");
            using var cn = await db.OpenAsync();
            // saldo is seeded with the same Monto, and a blank Vencimiento is stored as NULL. The
            // trailing SELECT makes ExecuteScalar return the new id.
            var id = await cn.ExecuteScalarAsync<long>(@"INSERT INTO cuentas_pagar (proveedor, concepto, factura, monto, saldo, vencimiento, notas, usuario_id)
                  VALUES (@Proveedor, @Concepto, @Factura, @Monto, @Monto, @Vencimiento, @Notas, @UsuarioId);
                  SELECT LAST_INSERT_ID();",
                new
                {
                    r.Proveedor,
                    r.Concepto,
                    r.Factura,
                    r.Monto,
                    Vencimiento = string.IsNullOrWhiteSpace(r.Vencimiento) ? null : r.Vencimiento,
                    r.Notas,
                    r.UsuarioId
                });
            return Results.Ok(new { id });
        });

        g.MapPost("/{id:long}/abono", async (Db db, long id, AbonoCxpReq r) =>
        {
            if (r.Monto <= 0) return Results.BadRequest("El abono debe ser mayor a 0.");
            using var cn = (MySqlConnection)await db.OpenAsync();
            using var tx = await cn.BeginTransactionAsync();
            try
            {
                // FOR UPDATE locks the row until commit or rollback, so two payments to the same
                // account run one after the other and cannot both start from the old saldo.
                var cuenta = await cn.QueryFirstOrDefaultAsync("SELECT saldo, estado FROM cuentas_pagar WHERE id=@id FOR UPDATE", new { id }, tx);
                if (cuenta == null) { await tx.RollbackAsync(); return Results.NotFound(); }
                if ((string)cuenta.estado != "pendiente") { await tx.RollbackAsync(); return Results.BadRequest("La cuenta no está pendiente."); }
                decimal saldo = Convert.ToDecimal(cuenta.saldo);
                // A payment is capped at the balance: saldo 150 and Monto 200 store an abono of
                // 150, leaving nuevoSaldo 0.
                var abono = Math.Min(r.Monto, saldo);
                await cn.ExecuteAsync(@"INSERT INTO cuentas_pagar_abonos (cuenta_id, monto, factura, metodo, notas, usuario_id)
                      VALUES (@id, @abono, @Factura, @Metodo, @Notas, @UsuarioId)",
                    new { id, abono, r.Factura, Metodo = string.IsNullOrWhiteSpace(r.Metodo) ? "efectivo" : r.Metodo, r.Notas, r.UsuarioId }, tx);
                var nuevoSaldo = saldo - abono;
                // estado is derived from the same nuevoSaldo, so an account whose balance reaches
                // 0 becomes 'pagado' and rejects further payments.
                await cn.ExecuteAsync(@"UPDATE cuentas_pagar SET saldo=@nuevoSaldo, estado=IF(@nuevoSaldo<=0,'pagado','pendiente') WHERE id=@id",
                    new { nuevoSaldo, id }, tx);
                await tx.CommitAsync();
                return Results.Ok(new { saldo = nuevoSaldo, cubierto = nuevoSaldo <= 0 });
            }
            catch (Exception ex)
            {
                // Any failure undoes both the payment row and the balance change, and the
                // exception message is returned in a problem response.
                await tx.RollbackAsync();
                return Results.Problem("Error al abonar: " + ex.Message);
            }
        });

        g.MapPost("/{id:long}/cancelar", async (Db db, long id) =>
        {
            using var cn = await db.OpenAsync();
            // Only a pending account changes; the response is the same when the id does not exist
            // or is not pending, because affected rows are not checked.
            await cn.ExecuteAsync("UPDATE cuentas_pagar SET estado='cancelado' WHERE id=@id AND estado='pendiente'", new { id });
            return Results.Ok(new { ok = true });
        });
    }

    /// <summary>
    /// Vencimiento arrives as a string and is passed to MySQL unparsed.
    /// </summary>
    public record CuentaReq(string Proveedor, string? Concepto, string? Factura, decimal Monto, string? Vencimiento, string? Notas, int? UsuarioId);
    public record AbonoCxpReq(decimal Monto, string? Factura, string? Metodo, string? Notas, int? UsuarioId);
}
