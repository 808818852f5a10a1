/*
 * Positional records for sale requests and results: RegistrarVentaReq nests lists of VentaLineaReq
 * and PagoReq, and the rest carry ids, amounts and optional text.
 */
using System.Collections.Generic;

namespace POS.Api.Models;

public record VentaLineaReq(int ProductoId, int? PresentacionId, string Descripcion, decimal Cantidad, decimal PrecioUnit);
/// <summary>
/// Recibido is nullable, unlike Monto, so a payment can omit it.
/// </summary>
public record PagoReq(string Metodo, decimal Monto, decimal? Recibido, string Referencia);

/// <summary>Cliente es OPCIONAL: ClienteId, ClienteNombre, Telefono y Direccion pueden omitirse.</summary>
public record RegistrarVentaReq(int TurnoId, int UsuarioId, int? ClienteId,
    List<VentaLineaReq> Lineas, List<PagoReq> Pagos,
    string Entrega = null, string ClienteNombre = null, string Telefono = null, string Direccion = null,
    decimal Descuento = 0);

public record VentaResultado(long VentaId, string Folio, decimal Total, decimal Cambio);

/// <summary>
/// Motivo defaults to null, so callers may pass only UsuarioId.
/// </summary>
public record CancelarVentaReq(int UsuarioId, string Motivo = null);

/// <summary>Cancelar 1 línea (detalle) de una venta.</summary>
public record CancelarLineaItem(long DetalleId, decimal Cantidad);
