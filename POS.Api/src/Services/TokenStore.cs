using System.Collections.Concurrent;

namespace POS.Api.Services;

/// <summary>
/// Tokens de sesion en memoria (se pierden al reiniciar el servicio).
///
/// Cada sesion guarda id, usuario, rol y permisos. Un token vencido o al
/// que se le dio logout se rechaza. Ademas vigila la inactividad del
/// propio cliente: cada peticion presentada con el token actualiza su
/// reloj; si el cliente deja de mandar peticiones por
/// <see cref="IdleMinutos"/>, el token se vuelve invalido solo. Asi una
/// sesion huerfana que nadie cierra no se queda viva para siempre.
/// </summary>
public sealed class TokenStore
{
    /// <summary>
    /// Keyed by the raw token string; contents exist only in this process, so every session is lost
    /// when the service restarts.
    /// </summary>
    private readonly ConcurrentDictionary<string, TokenInfo> _tokens = new();

    /// <summary>
    /// Minutos sin actividad tras los que un token se da por expirado.
    /// Cada peticion con el token lo refresca.
    /// </summary>
    public int IdleMinutos { get; set; } = 30;

    /// <summary>
    /// A record, so a refresh creates a new instance with `with` rather than mutating one already
    /// handed to a caller.
    /// </summary>
    public record TokenInfo(int UserId, string Usuario, string Rol, string Permisos,
        DateTime Creado, DateTime UltimoUso);

    public void Guardar(string token, int userId, string usuario, string rol, string permisos)
    {
        var ahora = DateTime.UtcNow;
        // Null role or permissions are stored as empty strings, so readers of TokenInfo never see
        // null there. Saving an existing token replaces its session and resets both clocks.
        _tokens[token] = new TokenInfo(userId, usuario, rol ?? "", permisos ?? "", ahora, ahora);
        // Cleanup runs only on login, so expired entries stay in memory until the next Guardar or
        // until Validar touches them.
        LimpiarExpirados(ahora);
    }

    public bool Validar(string token, out TokenInfo info)
    {
        info = null!;
        if (string.IsNullOrEmpty(token)) return false;
        if (!_tokens.TryGetValue(token, out var t)) return false;

        var ahora = DateTime.UtcNow;
        // Inactivo demasiado tiempo: se expira aqui mismo, la siguiente
        // peticion del cliente recibe el 401 habitual y cierra sesion.
        if (ahora - t.UltimoUso > TimeSpan.FromMinutes(IdleMinutos))
        {
            _tokens.TryRemove(token, out _);
            return false;
        }

        // Cada peticion valida con exito el token lo refresca, asi una
        // sesion activa no expira mientras se esta usando.
        var nuevo = t with { UltimoUso = ahora };
        // The refreshed record replaces the one read above only while the token is still there;
        // a token removed meanwhile (logout, deactivation) stays removed and is refused.
        if (!_tokens.TryUpdate(token, nuevo, t) && !_tokens.ContainsKey(token)) return false;
        info = nuevo;
        return true;
    }

    public void Eliminar(string token) => _tokens.TryRemove(token, out _);

    /// <summary>
    /// Invalida todas las sesiones del usuario indicado. Sirve para forzar
    /// el cierre al desactivar una cuenta. La sesion cerrada recibe el 401
    /// habitual en su siguiente peticion.
    /// </summary>
    public void EliminarDeUsuario(int userId)
    {
        // Removing while enumerating is allowed on ConcurrentDictionary; no exception is thrown.
        foreach (var kv in _tokens)
            if (kv.Value.UserId == userId)
                _tokens.TryRemove(kv.Key, out _);
    }

    // Evita acumular eternamente sesiones caducadas de accesos nunca
    // cerrados.
    private void LimpiarExpirados(DateTime ahora)
    {
        var idle = TimeSpan.FromMinutes(IdleMinutos);
        // Evicts any session older than 30 days since creation, even if it has stayed active the
        // whole time.
        var limite = ahora.AddDays(-30); // red de seguridad adicional
        foreach (var kv in _tokens)
            if (ahora - kv.Value.UltimoUso > idle || kv.Value.Creado < limite)
                _tokens.TryRemove(kv.Key, out _);
    }
}
