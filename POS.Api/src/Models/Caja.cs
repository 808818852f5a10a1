/*
 * Immutable records for opening a register shift and the shift once opened.
 */
namespace POS.Api.Models;

public record TurnoAbierto(
    int      Id,
    int      UsuarioId,
    string   Caja,
    decimal  FondoInicial,
    DateTime AbiertoEn);

public record AbrirTurnoReq(int UsuarioId, string Caja, decimal FondoInicial);
