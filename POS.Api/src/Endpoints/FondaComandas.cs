using Dapper;
using MySqlConnector;
using POS.Api.Data;

namespace POS.Api.Endpoints;

public static partial class FondaEndpoints
{
    // Agrega un renglón a una comanda abierta y recalcula comandas.total (lo que se cobra).
    // Si llega otra vez la misma clave (reenvío del dispositivo), devuelve el renglón que ya está.
    // Un deadlock (1213) sube al llamador, que reintenta.
    private static async Task<IResult> AgregarItemAsync(Db db, long id, AgregarItemReq req, string? clave)
    {
        using var c = (MySqlConnection)await db.OpenAsync();
        await using var tx = await c.BeginTransactionAsync();
        var estado = await c.ExecuteScalarAsync<string?>("SELECT estado FROM comandas WHERE id=@id FOR UPDATE", new { id }, tx);
        if (estado is null) return Results.NotFound(new { message = "Comanda no encontrada." });
        if (estado != "abierta") return Results.BadRequest(new { message = "La comanda ya no está abierta." });

        if (clave != null)
        {
            var previa = await c.QueryFirstOrDefaultAsync(
                "SELECT * FROM comanda_detalle WHERE comanda_id=@id AND clave=@clave", new { id, clave }, tx);
            if (previa != null) { await tx.CommitAsync(); return Results.Ok(previa); }
        }

        var importe = Math.Round(req.Cantidad * req.PrecioUnit, 2);
        var detId = await c.ExecuteScalarAsync<long>(
            @"INSERT INTO comanda_detalle (comanda_id, producto_id, presentacion_id, descripcion, cantidad,
                                           precio_unit, importe, notas, comensal, clave, estado)
              VALUES (@id, @ProductoId, @PresentacionId, @Descripcion, @Cantidad,
                      @PrecioUnit, @importe, @Notas, @Comensal, @clave, 'pendiente');
              SELECT LAST_INSERT_ID();",
            new { id, req.ProductoId, req.PresentacionId, req.Descripcion, req.Cantidad,
                  req.PrecioUnit, importe, req.Notas, req.Comensal, clave }, tx);
        await c.ExecuteAsync(
            "UPDATE comandas SET total=(SELECT COALESCE(SUM(importe),0) FROM comanda_detalle WHERE comanda_id=@id) WHERE id=@id",
            new { id }, tx);
        var linea = await c.QueryFirstAsync("SELECT * FROM comanda_detalle WHERE id=@detId", new { detId }, tx);
        await tx.CommitAsync();
        return Results.Ok(linea);
    }
}
