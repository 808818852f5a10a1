/*
 * Sends HTML email over SMTP using settings stored in the single config_smtp row with id 1.
 * Callers read the settings with LeerAsync and pass them to EnviarAsync, which picks one of two
 * transports. Port 465 goes through a hand-written SMTP exchange over an implicit-TLS SslStream.
 * Every other port goes through SmtpClient with SSL enabled. Three entry points build messages on
 * top of this: a licence expiry notice, a shift cash-count report and a test send. Each one
 * reports its outcome in its own way.
 */
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using Dapper;
using POS.Api.Data;

namespace POS.Api.Services;

/// <summary>
/// Envío de correo por SMTP (autenticado con contraseña).
/// </summary>
public static class CorreoService
{
    /// <summary>
    /// Para holds one or more addresses separated by commas or semicolons, and it is split again on
    /// every send.
    /// </summary>
    public record SmtpCfg(bool Activo, string Host, int Puerto, string Usuario, string Clave, string Para);

    /// <summary>
    /// Returns null both when the row is missing and when any exception occurs, such as a database
    /// error or a failed conversion. Callers therefore treat an unreadable configuration as absent.
    /// NULL text columns become empty strings, and only an activo value of exactly 1 counts as
    /// active.
    /// </summary>
    public static async Task<SmtpCfg?> LeerAsync(Db db)
    {
        try
        {
            using var c = await db.OpenAsync();
            var r = await c.QueryFirstOrDefaultAsync(
                "SELECT activo, host, puerto, usuario, clave, para FROM config_smtp WHERE id=1");
            if (r == null) return null;
            return new SmtpCfg(Convert.ToInt32(r.activo) == 1, (string?)r.host ?? "",
                Convert.ToInt32(r.puerto),
                (string?)r.usuario ?? "", (string?)r.clave ?? "", (string?)r.para ?? "");
        }
        catch { return null; }
    }

    /// <summary>
    /// Transport exceptions are not caught here, so each caller decides how a failure is reported.
    /// </summary>
    public static async Task EnviarAsync(SmtpCfg cfg, string asunto, string html)
    {
        // Puerto 465 = SMTPS (TLS implícito): se envía con una implementación
        // mínima del protocolo sobre SslStream.
        if (cfg.Puerto == 465) { await EnviarSslImplicitoAsync(cfg, asunto, html); return; }

        // With no user configured, the sender is the trimmed first entry of Para.
        using var msg = new MailMessage
        {
            From = new MailAddress(string.IsNullOrWhiteSpace(cfg.Usuario) ? cfg.Para.Split(',', ';')[0].Trim() : cfg.Usuario),
            Subject = asunto,
            Body = html,
            IsBodyHtml = true,
        };
        foreach (var d in cfg.Para.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            msg.To.Add(d);
        // Timeout is in milliseconds, which gives 20 seconds for the send.
        using var smtp = new SmtpClient(cfg.Host, cfg.Puerto)
        {
            EnableSsl = true,
            DeliveryMethod = SmtpDeliveryMethod.Network,
            Credentials = new NetworkCredential(cfg.Usuario, cfg.Clave),
            Timeout = 20000,
        };
        await smtp.SendMailAsync(msg);
    }

    /// <summary>SMTP sobre TLS implícito (puerto 465). Implementación mínima:
    /// EHLO → AUTH LOGIN → MAIL → RCPT → DATA → QUIT.</summary>
    private static async Task EnviarSslImplicitoAsync(SmtpCfg cfg, string asunto, string html)
    {
        var destinos = cfg.Para.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (destinos.Length == 0)
            throw new InvalidOperationException("Sin destinatario de correo.");
        // With no user configured, the sender falls back to the first address of Para.
        var from = string.IsNullOrWhiteSpace(cfg.Usuario) ? destinos[0] : cfg.Usuario;

        // This single 25-second token bounds the connect, the TLS handshake and every read and
        // write that follows. A slow server anywhere in the exchange cancels the whole send.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(25));
        var ct = cts.Token;
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(cfg.Host, cfg.Puerto, ct);
        // The SslStream takes ownership of the network stream and negotiates TLS before any SMTP
        // traffic.
        using var ssl = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false);
        await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
        {
            TargetHost = cfg.Host,
        }, ct);
        // The reader and writer leave the SslStream open so that its own using disposes it.
        // NewLine is CRLF because SMTP lines must end that way. AutoFlush pushes each command out
        // before its reply is awaited.
        using var r = new StreamReader(ssl, Encoding.ASCII, detectEncodingFromByteOrderMarks: false, 1024, leaveOpen: true);
        using var w = new StreamWriter(ssl, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };

        // El saludo inicial llega sin pedir nada; luego cada orden espera el
        // código exacto de respuesta.
        await Respuesta();
        await Orden("EHLO marchante.local", "250");
        await Orden("AUTH LOGIN", "334");
        // AUTH LOGIN takes the user and then the password, each as base64 of its UTF-8 bytes. The
        // server answers 334 to prompt for the next item and 235 on success.
        await Orden(Convert.ToBase64String(Encoding.UTF8.GetBytes(cfg.Usuario)), "334");
        await Orden(Convert.ToBase64String(Encoding.UTF8.GetBytes(cfg.Clave)), "235");
        await Orden("MAIL FROM:<" + from + ">", "250");
        // Every recipient must be answered with 250, and a single rejection aborts the send.
        foreach (var d in destinos)
            await Orden("RCPT TO:<" + d + ">", "250");
        await Orden("DATA", "354");

        // Cuerpo en base64 (líneas de 76) con CRLF y punto solo al cerrar.
        var asuntoB64 = "=?UTF-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(asunto)) + "?=";
        // The body is base64 of the UTF-8 HTML. Base64 never contains '.', so no body line can
        // start with a dot, and the final ".\r\n" alone ends the DATA section.
        var htmlB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(html));
        var partes = new StringBuilder();
        // A 200-character base64 string becomes lines of 76, 76 and 48 characters, each ending in
        // CRLF.
        for (var i = 0; i < htmlB64.Length; i += 76)
            partes.Append(htmlB64, i, Math.Min(76, htmlB64.Length - i)).Append("\r\n");
        var msg = new StringBuilder();
        msg.Append($"From: <{from}>\r\n");
        msg.Append("To: " + string.Join(", ", destinos.Select(d => "<" + d + ">")) + "\r\n");
        msg.Append($"Subject: {asuntoB64}\r\n");
        // The "r" format produces the RFC 1123 date form used in mail headers.
        msg.Append($"Date: {DateTime.UtcNow:r}\r\n");
        msg.Append("MIME-Version: 1.0\r\n");
        msg.Append("Content-Type: text/html; charset=UTF-8\r\n");
        msg.Append("Content-Transfer-Encoding: base64\r\n");
        // This empty line separates the headers from the body.
        msg.Append("\r\n");
        msg.Append(partes);
        msg.Append(".\r\n");
        await w.WriteAsync(msg.ToString().AsMemory(), ct);
        await w.FlushAsync(ct);
        // After the terminating dot, the server replies 250 only if it accepted the message.
        var fin = await Respuesta();
        if (fin != "250")
            throw new IOException("SMTP no aceptó el mensaje: " + fin);
        try { await Orden("QUIT", "221"); } catch { /* el envío ya fue aceptado */ }

        // Reads one possibly multi-line reply. A line such as "250-SIZE 35882577" has '-' at index
        // 3, so reading continues, and "250 HELP" ends the reply. The method returns the first
        // three characters of the last line that has at least three.
        async Task<string> Respuesta()
        {
            string? linea;
            var codigo = "";
            do
            {
                linea = await r.ReadLineAsync(ct);
                if (linea == null) throw new IOException("SMTP: la conexión se cerró.");
                if (linea.Length >= 3) codigo = linea[..3];
            } while (linea.Length >= 4 && linea[3] == '-');
            return codigo;
        }
        // Sends one command line and throws unless the reply code matches exactly.
        async Task Orden(string orden, string esperado)
        {
            await w.WriteLineAsync(orden.AsMemory(), ct);
            var resp = await Respuesta();
            if (resp != esperado)
                throw new IOException($"SMTP esperaba {esperado} y recibió {resp}.");
        }
    }

    /// <summary>Aviso al dueño de que su licencia está por vencer.
    /// Devuelve true si envió.</summary>
    public static async Task<bool> EnviarAvisoLicenciaAsync(Db db, string? cliente, DateTime vence,
        int dias, string? renovLink, int descuento)
    {
        // Returns false without sending when the settings are missing, inactive, or lack a host or
        // recipient. Errors during the send itself propagate to the caller.
        var cfg = await LeerAsync(db);
        if (cfg == null || !cfg.Activo || string.IsNullOrWhiteSpace(cfg.Host) ||
            string.IsNullOrWhiteSpace(cfg.Para)) return false;
        // The button appears only when a renewal link is given. The discount wording is added only
        // when descuento is above zero.
        var btn = string.IsNullOrWhiteSpace(renovLink) ? ""
            : $"<p><a href='{renovLink}' style='display:inline-block;background:#d97706;color:#fff;padding:10px 16px;border-radius:8px;text-decoration:none'>Renovar ahora{(descuento > 0 ? $" con {descuento}% de descuento" : "")}</a></p>";
        var html = $@"<div style='font-family:sans-serif;color:#334155'>
<h2>Tu licencia está por vencer</h2>
<p>{(string.IsNullOrWhiteSpace(cliente) ? "" : $"Cliente: <b>{cliente}</b><br>")}Vence el <b>{vence:dd/MM/yyyy}</b> (en {dias} día(s)).</p>
{btn}
<p style='color:#94a3b8;font-size:12px'>Aviso automático del POS.</p></div>";
        await EnviarAsync(cfg, "Tu licencia Marchante está por vencer", html);
        return true;
    }

    /// <summary>Corte de caja por correo tras el cierre del turno. Devuelve el
    /// resultado como texto: "enviado", "omitido" (no configurado/inactivo) o
    /// "error: …".</summary>
    public static async Task<string> EnviarCorteAsync(Db db, int turnoId)
    {
        // A missing or disabled configuration gives "omitido". From here on, any exception is
        // turned into "error: " followed by its message.
        var cfg = await LeerAsync(db);
        if (cfg == null || !cfg.Activo || string.IsNullOrWhiteSpace(cfg.Host) ||
            string.IsNullOrWhiteSpace(cfg.Para)) return "omitido";
        try
        {
            using var c = await db.OpenAsync();
            var t = await c.QueryFirstOrDefaultAsync(
                @"SELECT t.caja, t.fondo_inicial AS fondo, t.total_efectivo AS contado,
                         t.total_esperado AS esperado, t.diferencia, t.cerrado_en AS cerrado,
                         u.nombre AS cajero
                  FROM turnos t LEFT JOIN usuarios u ON u.id = t.usuario_id
                  WHERE t.id = @id", new { id = turnoId });
            // A shift id with no row is also reported as "omitido".
            if (t == null) return "omitido";
            // Cancelled sales are excluded, and COALESCE makes the total 0 for a shift with no
            // sales.
            var ventas = await c.QueryFirstOrDefaultAsync(
                @"SELECT COUNT(*) AS ventas, COALESCE(SUM(total),0) AS total
                  FROM ventas WHERE turno_id = @id AND estado <> 'cancelada'", new { id = turnoId });

            string nombreNegocio = "";
            // A failed business-name lookup is logged and leaves the name empty, and the report is
            // still sent.
            try
            {
                nombreNegocio = await c.ExecuteScalarAsync<string>(
                    "SELECT nombre FROM negocio WHERE id=1") ?? "";
            }
            catch (Exception ex) { Logs.Omitido("Correo: nombre del negocio", ex); }

            // The difference is shown green only when it is exactly zero, and red for any shortage
            // or surplus.
            decimal diferencia = Convert.ToDecimal(t.diferencia);
            DateTime cerrado = Convert.ToDateTime(t.cerrado);
            dynamic caja = t.caja, cajero = t.cajero;
            var html = $@"<div style='font-family:Segoe UI,Arial,sans-serif;color:#1e293b'>
<h2 style='margin:0 0 4px'>{nombreNegocio} — Corte de caja</h2>
<p style='margin:0 0 12px;color:#64748b'>Caja <b>{caja}</b> · Cajero <b>{cajero}</b><br/>
Cerrado: {cerrado:dd/MM/yyyy HH:mm}</p>
<table cellpadding='7' style='border-collapse:collapse;font-size:14px'>
<tr><td>Ventas del turno</td><td align='right'>{ventas?.ventas} tickets · ${Monto(ventas?.total)}</td></tr>
<tr><td>Fondo inicial</td><td align='right'>${Monto(t.fondo)}</td></tr>
<tr><td>Efectivo esperado</td><td align='right'>${Monto(t.esperado)}</td></tr>
<tr><td>Efectivo contado</td><td align='right'>${Monto(t.contado)}</td></tr>
<tr style='border-top:1px solid #e2e8f0'><td><b>Diferencia</b></td>
<td align='right'><b style='color:{(diferencia == 0m ? "#16a34a" : "#dc2626")}'>${Monto(diferencia)}</b></td></tr>
</table>
<p style='color:#94a3b8;font-size:12px;margin-top:14px'>Enviado automáticamente por el POS al cerrar el turno.</p>
</div>";
            await EnviarAsync(cfg, $"Corte {caja} · {cerrado:dd/MM/yyyy HH:mm}", html);
            return "enviado";
        }
        catch (Exception ex) { return "error: " + ex.Message; }
    }

    /// <summary>
    /// Null becomes 0, shown as "0.00". N2 uses the current culture's separators, so under en-US
    /// the value 1234.5 gives "1,234.50".
    /// </summary>
    internal static string Monto(object? o) => Convert.ToDecimal(o ?? 0).ToString("N2");

    /// <summary>Prueba de envío con la configuración guardada.</summary>
    public static async Task<(bool ok, string msg)> ProbarAsync(Db db)
    {
        // Unlike the other senders, this does not check Activo, so a disabled configuration can
        // still be tested. A send failure comes back as its exception message.
        var cfg = await LeerAsync(db);
        if (cfg == null || string.IsNullOrWhiteSpace(cfg.Host) || string.IsNullOrWhiteSpace(cfg.Para))
            return (false, "Configura host y destinatario primero.");
        try
        {
            await EnviarAsync(cfg, "Prueba de correo · POS",
                "<p style='font-family:Segoe UI,Arial'>Correo de prueba del POS. Si lo recibes, el envío funciona. ✅</p>");
            return (true, "Correo de prueba enviado.");
        }
        catch (Exception ex) { return (false, ex.Message); }
    }
}
