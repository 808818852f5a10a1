using Dapper;
using MySqlConnector;

namespace POS.Api.Services;

/// <summary>
/// Guardas de inventario. Las existencias se guardan en UNIDAD BASE: se descuenta
/// cantidad × factor de la presentación. Por ejemplo, con factor 130, 2 unidades de
/// la presentación descuentan 260 en unidad base.
///
/// Aquí se lee el factor, se decrementa el stock y se deja la huella en el kardex.
/// </summary>
public static class Existencias
{
    /// <summary>
    /// El resultado de intentar descontar. Lo lee quien llama para saber si la
    /// existencia alcanzó, cuánto había disponible y cuánto se pidió en unidad base.
    /// </summary>
    public readonly record struct Resultado(bool Alcanza, decimal Disponible, decimal Solicitado);

    /// <summary>
    /// Descuenta `cantidad` (en la presentación `presentacionId`) del producto y deja
    /// el movimiento del kardex. Si el producto no existe o no controla stock, no toca
    /// nada y lo da por bueno. Si la existencia no alcanza, NO toca nada y lo dice.
    /// </summary>
    public static async Task<Resultado> DescontarPorVentaAsync(
        MySqlConnection c, MySqlTransaction tx,
        int productoId, int? presentacionId, decimal cantidad,
        string folio, int usuarioId)
    {
        // Stock is kept in base units. For example, with factor 130 and cantidad 2, baseQty is
        // 260. With no presentation, or one with no row, the factor is 1.
        decimal factor = presentacionId is null
            ? 1m
            : await c.ExecuteScalarAsync<decimal?>(
                "SELECT factor FROM presentaciones WHERE id=@id",
                new { id = presentacionId }, transaction: tx) ?? 1m;
        var baseQty = cantidad * factor;

        // FOR UPDATE locks the product row inside tx, so two concurrent sales cannot both read the
        // same stock and oversell.
        var prod = await c.QueryFirstOrDefaultAsync(
            "SELECT existencia, COALESCE(controla_stock,1) AS controla FROM productos WHERE id=@pid FOR UPDATE",
            new { pid = productoId }, transaction: tx);
        // A missing product, or one with controla_stock not equal to 1, counts as enough stock.
        // Disponible is reported as 0 and nothing is written.
        if (prod is null || Convert.ToInt32(prod.controla) != 1)
            return new Resultado(true, 0m, baseQty);

        decimal exist = Convert.ToDecimal(prod.existencia);
        // Short stock returns before any write, so neither the product row nor the movement log
        // changes. The row lock taken above is held until the caller's transaction ends.
        if (exist < baseQty) return new Resultado(false, exist, baseQty);

        await c.ExecuteAsync("UPDATE productos SET existencia = existencia - @baseQty WHERE id=@pid",
            new { baseQty, pid = productoId }, transaction: tx);
        // The log row stores the negative base quantity, so a sale of 260 base units is recorded
        // as -260 against the sale's folio.
        await c.ExecuteAsync(@"INSERT INTO inventario_movimientos
                (producto_id, tipo, cantidad, referencia, usuario_id)
              VALUES (@pid, 'venta', @neg, @folio, @uid)",
            new { pid = productoId, neg = -baseQty, folio, uid = usuarioId }, transaction: tx);

        return new Resultado(true, exist, baseQty);
    }
}
