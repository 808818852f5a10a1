using System.Collections.Concurrent;

namespace POS.Api.Services;

/// <summary>Limita los intentos de login por (IP + usuario) para frenar la fuerza bruta.
/// Tras <see cref="MaxFallos"/> fallos dentro de una ventana de <see cref="VentanaMinutos"/>
/// minutos, bloquea esa clave durante <see cref="BloqueoMinutos"/> minutos. Un login exitoso
/// (o el paso del bloqueo) la limpian. Memoria en proceso: alcanza para un POS de una sola red.</summary>
public sealed class LoginThrottle
{
    private sealed class Estado { public int Fallos; public DateTime Desde; public DateTime? BloqueadoHasta; }
    /// <summary>
    /// Keys compare ignoring case, so a user name typed in different case shares one counter.
    /// </summary>
    private readonly ConcurrentDictionary<string, Estado> _intentos = new(StringComparer.OrdinalIgnoreCase);

    public int MaxFallos { get; set; } = 5;
    public int VentanaMinutos { get; set; } = 10;
    public int BloqueoMinutos { get; set; } = 10;

    /// <summary>¿Se puede intentar? Si no, devuelve cuántos segundos faltan.</summary>
    public (bool ok, int segundos) Permitido(string clave)
    {
        // A blank key is never counted or blocked, so callers must build a non-empty key.
        if (string.IsNullOrWhiteSpace(clave)) return (true, 0);
        if (_intentos.TryGetValue(clave, out var e) && e.BloqueadoHasta is DateTime hasta)
        {
            var falta = hasta - DateTime.UtcNow;
            // The remaining time is rounded up, so 0.2 seconds left is reported as 1 and never as
            // 0 while still blocked.
            if (falta > TimeSpan.Zero) return (false, (int)Math.Ceiling(falta.TotalSeconds));
        }
        return (true, 0);
    }

    /// <summary>Cuenta un fallo de login para la clave.</summary>
    public void Fallo(string clave)
    {
        if (string.IsNullOrWhiteSpace(clave)) return;
        var ahora = DateTime.UtcNow;
        _intentos.AddOrUpdate(clave,
            _ => new Estado { Fallos = 1, Desde = ahora },
            (_, e) =>
            {
                // A failure after the window has passed, or after a block has expired, starts a
                // fresh count at 1 instead of adding to the old one.
                if (ahora - e.Desde > TimeSpan.FromMinutes(VentanaMinutos) || e.BloqueadoHasta != null && ahora > e.BloqueadoHasta)
                { e.Fallos = 1; e.Desde = ahora; e.BloqueadoHasta = null; }
                else
                {
                    e.Fallos++;
                    // With the default values, the fifth failure within 10 minutes blocks the key
                    // until 10 minutes after that failure; further failures while blocked push the
                    // block forward.
                    if (e.Fallos >= MaxFallos) e.BloqueadoHasta = ahora.AddMinutes(BloqueoMinutos);
                }
                return e;
            });
    }

    /// <summary>Limpia la clave tras un login exitoso.</summary>
    public void Exito(string clave)
    {
        if (!string.IsNullOrWhiteSpace(clave)) _intentos.TryRemove(clave, out _);
    }
}
