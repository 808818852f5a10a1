/*
 * Reads weight lines from a serial-port scale in a background loop and pushes each parsed reading
 * to BasculaHub, using settings bound from the "Bascula" configuration section. When the scale is
 * enabled, the port is opened and read line by line. A regex extracts the weight, and a second
 * optional regex decides stability. Any failure outside a read timeout marks the hub disconnected
 * and waits ReintentoSegundos before reopening the port.
 */
using System.Globalization;
using System.IO.Ports;
using System.Text.RegularExpressions;
using POS.Api.Data;
using POS.Api.Services;

namespace POS.Api.Services;

/// <summary>Servicio de fondo que lee una báscula por puerto serie.</summary>
public sealed class BasculaService : BackgroundService
{
    private readonly BasculaHub _hub;
    private readonly ILogger<BasculaService> _log;
    private readonly BasculaConfig _cfg;

    public BasculaService(BasculaHub hub, IConfiguration cfg, ILogger<BasculaService> log)
    {
        _hub = hub; _log = log;
        // When the section is missing, the defaults in BasculaConfig apply, which leave the
        // service disabled.
        _cfg = cfg.GetSection("Bascula").Get<BasculaConfig>() ?? new BasculaConfig();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_cfg.Habilitada)
        {
            _log.LogInformation("BasculaService deshabilitado (Bascula:Habilitada=false).");
            return;
        }

        var rxPeso = new Regex(_cfg.Regex, RegexOptions.Compiled);
        // An empty RegexEstable yields null here, so every parsed reading is reported as stable.
        var rxEstable = string.IsNullOrEmpty(_cfg.RegexEstable) ? null : new Regex(_cfg.RegexEstable, RegexOptions.Compiled);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Enum.Parse throws on an unrecognised Paridad or StopBits value; that lands in
                // the outer catch and is retried like a connection error.
                using var port = new SerialPort(_cfg.Puerto, _cfg.Baud,
                    Enum.Parse<Parity>(_cfg.Paridad, true), _cfg.DataBits, Enum.Parse<StopBits>(_cfg.StopBits, true))
                {
                    ReadTimeout = 1500,
                    NewLine = _cfg.NewLine
                };
                port.Open();
                _hub.SetEstado("conectada");
                _log.LogInformation("Báscula conectada en {Puerto} @ {Baud}", _cfg.Puerto, _cfg.Baud);

                while (!stoppingToken.IsCancellationRequested && port.IsOpen)
                {
                    string linea;
                    // A timeout just restarts the loop, so cancellation is rechecked at least
                    // every 1.5 seconds while the scale is silent.
                    try { linea = port.ReadLine(); }
                    catch (TimeoutException) { continue; }

                    var m = rxPeso.Match(linea);
                    if (!m.Success) continue;
                    // Spaces are removed before parsing; for example, a captured "+ 1.250" becomes
                    // "+1.250" and parses to 1.250.
                    var val = (m.Groups["peso"].Success ? m.Groups["peso"].Value : m.Value).Replace(" ", "");
                    // The invariant culture makes '.' the decimal separator; lines that don't
                    // parse are dropped silently.
                    if (decimal.TryParse(val, NumberStyles.Number, CultureInfo.InvariantCulture, out var peso))
                    {
                        var estable = rxEstable?.IsMatch(linea) ?? true;
                        _hub.Actualizar(peso, estable);
                    }
                }
            }
            catch (Exception ex)
            {
                _hub.SetEstado("desconectada");
                _log.LogWarning("Báscula {Puerto}: {Msg}. Reintentando en {Seg}s…", _cfg.Puerto, ex.Message, _cfg.ReintentoSegundos);
                await Task.Delay(TimeSpan.FromSeconds(_cfg.ReintentoSegundos), stoppingToken);
            }
        }
    }
}

/// <summary>Configuración de la báscula (appsettings.json → Bascula).</summary>
public sealed class BasculaConfig
{
    public bool Habilitada { get; set; } = false;
    public string Puerto { get; set; } = "COM3";
    public int Baud { get; set; } = 9600;
    public string Paridad { get; set; } = "None";
    public int DataBits { get; set; } = 8;
    public string StopBits { get; set; } = "One";
    public string NewLine { get; set; } = "\r\n";
    public int ReintentoSegundos { get; set; } = 5;
    public string Regex { get; set; } = @"(?<peso>[-+]?\d+\.\d+)";
    public string RegexEstable { get; set; } = @"\bST\b";
}
