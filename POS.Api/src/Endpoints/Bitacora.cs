using System.Data;
using Dapper;

namespace POS.Api.Endpoints;

/// <summary>Registro de cambios administrativos en la tabla auditoria (bitácora).</summary>
public static class Bitacora
{
    /// <summary>
    /// usuarioId may be null for actions without a user; the audit trail shows those as "sistema".
    /// </summary>
    public static async Task RegistrarAsync(IDbConnection c, int? usuarioId, string accion, string detalle)
    {
        try
        {
            // Any insert error is swallowed, so callers never learn whether the entry was written.
            await c.ExecuteAsync(
                "INSERT INTO auditoria (usuario_id, accion, detalle) VALUES (@u, @a, @d)",
                new { u = usuarioId, a = accion, d = detalle });
        }
        catch
        {
            // la bitácora no debe tumbar la operación principal
        }
    }
}
