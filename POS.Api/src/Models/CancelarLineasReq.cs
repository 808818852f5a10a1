/*
 * Request carrying the user, the lines to cancel, and an optional reason.
 */
namespace POS.Api.Models;

public record CancelarLineasReq(int UsuarioId, List<CancelarLineaItem> Lineas, string? Motivo = null);
