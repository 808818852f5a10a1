/*
 * Runs a license revalidation about twenty seconds after startup, then once a day at a configured
 * local hour. Each run opens a fresh DI scope, resolves LicenciaServicio, and calls RevalidarAsync
 * and then RevisarAvisoVencimientoAsync. Failures in a run are swallowed, so the schedule
 * continues.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace POS.Api.Services;

public sealed class LicenciaBackground : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly int _hora;
    public LicenciaBackground(IServiceScopeFactory scopes, IConfiguration cfg)
    {
        _scopes = scopes;
        // A missing setting defaults to hour 3. Out-of-range values are clamped, so 27 becomes 23
        // and -1 becomes 0.
        _hora = Math.Clamp(cfg.GetValue<int?>("Licencia:HoraRevalida") ?? 3, 0, 23);
    }
    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        try { await Task.Delay(TimeSpan.FromSeconds(20), stop); } catch { return; }
        await RevalidarSeguro(stop);
        while (!stop.IsCancellationRequested)
        {
            var espera = HastaLaHora(_hora);
            // Delay throws when the stop token fires, and leaving the loop then ends the service.
            try { await Task.Delay(espera, stop); } catch { break; }
            if (stop.IsCancellationRequested) return;
            await RevalidarSeguro(stop);
        }
    }
    private async Task RevalidarSeguro(CancellationToken stop)
    {
        if (stop.IsCancellationRequested) return;
        try
        {
            // The scope and whatever was resolved from it are disposed after every run.
            using var scope = _scopes.CreateScope();
            var licSvc = scope.ServiceProvider.GetRequiredService<LicenciaServicio>();
            await licSvc.RevalidarAsync();
            await licSvc.RevisarAvisoVencimientoAsync();
        }
        catch { }
    }
    private static TimeSpan HastaLaHora(int hora)
    {
        var ahora = DateTime.Now;
        var obj = ahora.Date.AddHours(hora);
        // If the target hour has already passed today, for example now 10:00 with hour 3, the
        // target moves to 03:00 tomorrow, giving a 17-hour wait.
        if (obj <= ahora) obj = obj.AddDays(1);
        return obj - ahora;
    }
}
