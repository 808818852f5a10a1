/*
 * Immutable catalog records: products with base unit, price, stock and VAT rate, plus
 * presentations that point to a product through ProductoId.
 */
namespace POS.Api.Models;

public record Producto(
    int     Id,
    string  Sku,
    string  Descripcion,
    bool    EsGranel,
    string  UnidadBase,
    decimal PrecioBase,
    decimal Existencia,
    decimal IvaTasa);

public record Presentacion(
    int     Id,
    int     ProductoId,
    string  Tipo,
    string  Nombre,
    string? CodigoBarras,
    decimal Factor,
    decimal Precio,
    bool    EsDefault);
