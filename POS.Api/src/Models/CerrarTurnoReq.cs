/*
 * Immutable positional record holding only the decimal TotalEfectivo; equality compares that
 * value.
 */
namespace POS.Api.Models;

public record CerrarTurnoReq(decimal TotalEfectivo);
