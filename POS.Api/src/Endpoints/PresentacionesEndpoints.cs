/*
 * Maps the presentation routes under /api/productos: a per-product summary, create, update and
 * delete. Each handler opens its own connection from Db and runs a Dapper statement. Delete only
 * sets activo to 0 and never removes the row, and the summary counts only rows where activo is
 * still 1.
 */
using Dapper;
using POS.Api.Data;

namespace POS.Api.Endpoints;

/// <summary>
/// Request body for both create and update. Only the create handler checks Nombre and Factor, and
/// update stores the values as sent.
/// </summary>
public record PresentacionUpsert(string Tipo, string Nombre, string? CodigoBarras, decimal Factor, decimal Precio, bool EsDefault);

public static class PresentacionesEndpoints
{
  public static void MapPresentaciones(this IEndpointRouteBuilder app)
  {
    var g = app.MapGroup("/api/productos");

    // Resumen: conteo de presentaciones por producto
    g.MapGet("/presentaciones/resumen", async (Db db) =>
    {
      using var cn = await db.OpenAsync();
      // MySQL GROUP_CONCAT joins each product's active names in ascending factor order, so factors
      // 1 and 12 give "name1, name12".
      var rows = await cn.QueryAsync(@"SELECT producto_id AS productoId, COUNT(*) AS total,
                         GROUP_CONCAT(nombre ORDER BY factor SEPARATOR ', ') AS nombres
                  FROM presentaciones WHERE activo = 1
                  GROUP BY producto_id");
      return Results.Ok(rows);
    });

    g.MapPost("/{id:int}/presentaciones", async (Db db, int id, PresentacionUpsert r) =>
    {
      if (string.IsNullOrWhiteSpace(r.Nombre))
        return Results.BadRequest(new { error = "El nombre es obligatorio." });
      if (r.Factor <= 0)
        return Results.BadRequest(new { error = "El factor debe ser mayor a 0." });
      using var cn = await db.OpenAsync();
      // The INSERT and SELECT LAST_INSERT_ID() run as one command on one connection, so the scalar
      // is the id that this insert generated.
      var newId = await cn.ExecuteScalarAsync<long>(
        @"INSERT INTO presentaciones
                    (producto_id, tipo, nombre, codigo_barras, factor, precio, es_default, activo)
                  VALUES (@id, @Tipo, @Nombre, @CodigoBarras, @Factor, @Precio, @EsDefault, 1);
                  SELECT LAST_INSERT_ID();",
        new { id, r.Tipo, r.Nombre, r.CodigoBarras, r.Factor, r.Precio, r.EsDefault });
      return Results.Ok(new { id = newId });
    });

    g.MapPut("/presentaciones/{presId:int}", async (Db db, int presId, PresentacionUpsert r) =>
    {
      using var cn = await db.OpenAsync();
      await cn.ExecuteAsync(
        @"UPDATE presentaciones
                  SET tipo=@Tipo, nombre=@Nombre, codigo_barras=@CodigoBarras,
                      factor=@Factor, precio=@Precio, es_default=@EsDefault
                  WHERE id=@presId",
        new { presId, r.Tipo, r.Nombre, r.CodigoBarras, r.Factor, r.Precio, r.EsDefault });
      return Results.Ok(new { ok = true });
    });

    g.MapDelete("/presentaciones/{presId:int}", async (Db db, int presId) =>
    {
      using var cn = await db.OpenAsync();
      // Soft delete: the row stays, but the summary, the product's presentation list and the
      // barcode lookup all filter on activo = 1.
      await cn.ExecuteAsync(
        "UPDATE presentaciones SET activo=0 WHERE id=@presId",
        new { presId });
      return Results.Ok(new { ok = true });
    });
  }
}
