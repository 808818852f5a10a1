/*
 * Request record for a cash movement: type, amount, reason, user.
 */
namespace POS.Api.Models;

public record MovimientoCajaReq(string Tipo, decimal Monto, string Motivo, int UsuarioId);
