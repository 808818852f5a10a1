/*
 * Holds the latest scale reading and status and pushes every change as a small JSON text message
 * to all registered WebSocket clients. Registrar and Quitar manage the client set; SetEstado and
 * Actualizar update state and start a broadcast without awaiting it, so the semaphore serializes
 * overlapping passes and closed or failing sockets are dropped during a pass.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
namespace POS.Api.Services;
public sealed class BasculaHub
{
    private readonly ConcurrentDictionary<Guid, WebSocket> _clientes = new();
    // Un envío a la vez: un WebSocket no admite dos SendAsync simultáneos.
    private readonly SemaphoreSlim _envio = new(1, 1);
    public decimal PesoActual { get; private set; }
    public bool Estable { get; private set; }
    public string Estado { get; private set; } = "desconectada";
    public void Registrar(Guid id, WebSocket ws) => _clientes[id] = ws;
    public void Quitar(Guid id) => _clientes.TryRemove(id, out _);
    public void SetEstado(string estado)
    {
        Estado = estado;
        _ = TransmitirAsync();
    }
    public void Actualizar(decimal peso, bool estable)
    {
        PesoActual = peso;
        Estable = estable;
        Estado = "conectada";
        _ = TransmitirAsync();
    }
    private async Task TransmitirAsync()
    {
        if (_clientes.IsEmpty) return;
        // peso uses the invariant culture so the decimal separator is a dot, giving for example
        // {"peso":1.25,"estable":true,"estado":"conectada"}.
        string json = $"{{\"peso\":{PesoActual.ToString(CultureInfo.InvariantCulture)}," +
                      $"\"estable\":{(Estable ? "true" : "false")}," +
                      $"\"estado\":\"{Estado}\"}}";
        byte[] bytes = Encoding.UTF8.GetBytes(json);
        await _envio.WaitAsync();
        try
        {
            foreach (var (id, ws) in _clientes)
            {
                if (ws.State != WebSocketState.Open) { _clientes.TryRemove(id, out _); continue; }
                try { await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None); }
                catch { _clientes.TryRemove(id, out _); }
            }
        }
        finally { _envio.Release(); }
    }
}
