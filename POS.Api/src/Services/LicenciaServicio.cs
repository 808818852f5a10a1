using System.Data;
using Dapper;
using Microsoft.Extensions.Configuration;
using POS.Api.Data;
using POS.Api.Security;

namespace POS.Api.Services;

/// <summary>
/// Estado y revalidación de la licencia/suscripción.
///
/// El archivo .lic define QUÉ cliente es, a QUIÉN se le vendió y hasta cuándo
/// puede usar el programa.
///
/// El servidor de Marchante define si la suscripción está AL DÍA y la revalida
/// con usuario/contraseña: si la renta no se paga, el programa deja de
/// renovarse aunque el .lic siga vigente.
///
/// Sin licencia ni credenciales se usa una versión de demostración.
///
/// Nada bloquea de inmediato: hay un periodo de gracia offline, durante el cual
/// las ventas y las impresiones siguen funcionando.
/// </summary>
public sealed class LicenciaServicio(Db db, LicenciaOnline online, Microsoft.Extensions.Configuration.IConfiguration cfg)
{
    // Gracia offline en días (la duración de la DEMO es Licencia:DemoDias).
    private readonly int _graciaDias = cfg.GetValue<int?>("Licencia:GraciaDias") ?? 10;
    private readonly int _demoDias = cfg.GetValue<int?>("Licencia:DemoDias") ?? 30;

    // Fallback de los enlaces de compra si el servidor aún no manda los suyos.
    private readonly string? _compraAnual = cfg.GetValue<string>("Licencia:CompraAnual");
    private readonly string? _compraPerpetua = cfg.GetValue<string>("Licencia:CompraPerpetua");
    // Renovación anual con descuento (licencias perpetuas) — el servidor manda
    // su porcentaje editable y estos son el respaldo offline.
    private readonly string? _compraRenovacion = cfg.GetValue<string>("Licencia:CompraRenovacion");
    private readonly int _renovacionDescuento = cfg.GetValue<int?>("Licencia:RenovacionDescuento") ?? 0;

    // ---- estado ---------------------------------------------------------

    private async Task<Fila?> LeerAsync(IDbConnection c) => await c.QueryFirstOrDefaultAsync<Fila>(
        "SELECT contenido, cliente, tipo, vence, usuario, secreto, cache, revalidado_en, gracia_hasta, demo_inicio, demo_online_inicio, version_tope FROM licencia WHERE id=1");

    public async Task<Estado> EstadoAsync()
    {
        using var c = await db.OpenAsync();
        var f = await LeerAsync(c);

        // Versión DEMO LOCAL: no hay licencia real ni credenciales.
        if (string.IsNullOrWhiteSpace(f?.contenido) && string.IsNullOrWhiteSpace(f?.usuario) && !(f?.cache is { Length: > 0 }))
            return await AjustarFinal(c, await DemoLocalAsync(c, f));

        // 1) qué dice el archivo, verificado de nuevo aquí (no confiar en estado de sesión)
        var desdeLic = Componer(f);

        return await AjustarFinal(c, desdeLic);
    }

    /// <summary>
    /// Rellena los enlaces de compra que falten con los valores de configuración
    /// local (Licencia:Compra*).
    /// </summary>
    private Estado ConFallback(Estado e) => e with
    {
        CompraAnual = string.IsNullOrWhiteSpace(e.CompraAnual) ? _compraAnual : e.CompraAnual,
        CompraPerpetua = string.IsNullOrWhiteSpace(e.CompraPerpetua) ? _compraPerpetua : e.CompraPerpetua,
        CompraRenovacion = string.IsNullOrWhiteSpace(e.CompraRenovacion) ? _compraRenovacion : e.CompraRenovacion,
        RenovacionDescuento = e.RenovacionDescuento > 0 ? e.RenovacionDescuento : _renovacionDescuento,
    };

    /// <summary>Estado por demo local (este equipo ya estrenó la versión demostrativa).</summary>
    private async Task<Estado> DemoLocalAsync(IDbConnection c, Fila? f)
    {
        // Si el servidor ya nos dio fecha de inicio, esa manda; si no, la fecha
        // local. La fecha se GUARDA en la BD local.
        var inicioGuardado = f?.demo_online_inicio ?? f?.demo_inicio;
        var inicio = inicioGuardado ?? DateTime.UtcNow;
        if (inicioGuardado == null)
        {
            // Demo nueva: se fija hoy, tenga o no internet (el servidor la
            // reemplaza con su fecha al reconectar).
            await c.ExecuteAsync(@"
                INSERT INTO licencia (id, demo_inicio, tipo, subido_en)
                VALUES (1, @i, 'demo', UTC_TIMESTAMP())
                ON DUPLICATE KEY UPDATE demo_inicio = COALESCE(demo_inicio, @i)", new { i = inicio });
        }
        var hoyDemo = DateTime.UtcNow.Date;
        // The demo covers the start day through start plus DemoDias, inclusive. Starting on day 1
        // with 30 days, it ends on day 31, and on day 31 it shows 0 days left but is still valid.
        var finDemo = inicio.Date.AddDays(_demoDias);
        var vigente = hoyDemo <= finDemo;
        // After the end the count is clamped to 0 instead of going negative.
        var restantes = Math.Max(0, (finDemo - hoyDemo).Days);
        string msg = vigente
            ? $"Versión de demostración: {restantes} día(s) restante(s). Compre una licencia para continuar."
            : "La demostración terminó. Puede vender lo que ya tiene; compre una licencia para volver a dar de alta.";
        return ConFallback(new Estado(
            Valida: vigente,
            PuedeActualizar: vigente,
            BloqueaAltas: !vigente,
            Motivo: msg,
            Cliente: null,
            Tipo: "demo",
            Vence: finDemo,
            SeatsCompradas: 0,
            SeatsActivadas: 0,
            TieneCredenciales: false,
            EnLinea: false,
            DentroDeGracia: false,
            NecesitaReconectar: false,
            RevalidadoEn: null,
            GraciaHasta: null,
            VersionActual: VersionApp(),
            VersionOnline: null,
            VersionTope: null,
            CompraAnual: null,
            CompraPerpetua: null,
            CompraRenovacion: null,
            RenovacionDescuento: 0,
            Huella: Fingerprint.Huella(),
            HuellaLegible: Fingerprint.HuellaLegible()));
    }

    /// <summary>Usuario y contraseña que se usan para validar la suscripción.</summary>
    public async Task<Estado> GuardarCredencialesAsync(string usuario, string password)
    {
        using (var c = await db.OpenAsync())
        {
            // A null password is stored as the encryption of an empty string.
            var secreto = SecretBox.Cifrar(password ?? "");
            await c.ExecuteAsync(@"
                INSERT INTO licencia (id, usuario, secreto, subido_en)
                VALUES (1, @usuario, @secreto, UTC_TIMESTAMP())
                ON DUPLICATE KEY UPDATE usuario=@usuario, secreto=@secreto",
                new { usuario, secreto });
        }
        // Revalidation runs right after saving, so the returned state already reflects the
        // server's answer.
        return await RevalidarAsync();
    }

    /// <summary>Archivo .lic que vende Marchante (instalación local).</summary>
    public async Task<(bool ok, string mensaje)> SubirLicAsync(string? contenido)
    {
        if (string.IsNullOrWhiteSpace(contenido))
            return (false, "No se recibió el archivo de licencia.");
        // The file is checked against this machine's fingerprint before anything is written. An
        // invalid file leaves the stored row unchanged.
        var verificado = Licencia.Verificar(contenido, Fingerprint.Huella());
        if (!verificado.Valida)
            return (false, verificado.Motivo);
        using var c = await db.OpenAsync();
        await c.ExecuteAsync(@"
            INSERT INTO licencia (id, contenido, cliente, tipo, vence, huella, subido_en)
            VALUES (1, @contenido, @cliente, @tipo, @vence, @huella, UTC_TIMESTAMP())
            ON DUPLICATE KEY UPDATE contenido=@contenido, cliente=@cliente, tipo=@tipo, vence=@vence, huella=@huella",
            new
            {
                contenido,
                cliente = verificado.Cliente,
                tipo = verificado.Tipo,
                vence = verificado.Vence,
                huella = Fingerprint.Huella(),
            });
        // En la MISMA acción del alta se reporta al servidor qué licencia se
        // atendió y con qué equipo, sin depender de que el usuario revalide
        // después. Falla en silencio: la licencia ya quedó aplicada local; el
        // registro del servidor NUNCA bloquea.
        await ReportarLic(contenido);
        return (true, verificado.Motivo);
    }

    /// <summary>
    /// Reporta el alta de un .lic al servidor del lado del soporte: usuario
    /// atendido y equipo (huella). Solo si el servicio en línea está configurado
    /// y la licencia firmada es válida; falla en silencio (la próxima
    /// revalidación lo vuelve a intentar).
    /// </summary>
    private async Task ReportarLic(string? contenido)
    {
        // Nothing is sent without content or when the online service is not configured.
        if (string.IsNullOrWhiteSpace(contenido) || !online.Configurado) return;
        var datos = Licencia.Parsear(contenido);
        if (datos == null || string.IsNullOrWhiteSpace(datos.Usuario)) return;
        // The file is checked again here because this is also called from revalidation with
        // whatever content is stored.
        if (!Licencia.Verificar(contenido, Fingerprint.Huella()).Valida) return;
        try { await online.ReportarLicAsync(datos.Usuario, Fingerprint.Huella()); }
        catch (Exception ex) { Logs.Omitido("Licencia: reporte en línea", ex); }
    }

    /// <summary>
    /// Revalida la suscripción con el servidor de Marchante.
    /// Sin internet, se mantiene lo que ya estaba guardado.
    /// </summary>
    public async Task<Estado> RevalidarAsync()
    {
        using var c = await db.OpenAsync();
        var f = await LeerAsync(c);

        // Caso DEMO: el equipo estrena la versión demostrativa y el servidor
        // puede dar la fecha de inicio. NUNCA se bloquea de inmediato: si no
        // hay internet se usa la fecha guardada.
        if (string.IsNullOrWhiteSpace(f?.contenido) && string.IsNullOrWhiteSpace(f?.usuario) && !(f?.cache is { Length: > 0 }))
        {
            if (online.Configurado)
            {
                // The server is asked only once. After a date is stored, demo revalidation needs
                // no network.
                if (f?.demo_online_inicio == null)
                {
                    var fechaOnline = await online.DemoInicioAsync(Fingerprint.Huella(), VersionApp());
                    // The server date is parsed with the invariant culture, and only its date part
                    // is stored.
                    if (fechaOnline != null && DateTime.TryParse(fechaOnline,
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None, out var fo))
                    {
                        // COALESCE keeps the first server date. Later answers never move the demo
                        // start.
                        await c.ExecuteAsync(@"
                        INSERT INTO licencia (id, demo_online_inicio, tipo, subido_en)
                        VALUES (1, @d, 'demo', UTC_TIMESTAMP())
                        ON DUPLICATE KEY UPDATE demo_online_inicio = COALESCE(demo_online_inicio, @d)", new { d = fo.Date });
                    }
                }
            }
            // The row is re-read so a server date written just above takes precedence over the
            // local start.
            return await AjustarFinal(c, await DemoLocalAsync(c, await LeerAsync(c)));
        }

        // Con licencia real (o credenciales) se reporta el alta al servidor
        // del lado del soporte.
        await ReportarLic(f?.contenido);

        // Sin todo lo necesario no hay nada que revalidar.
        if (f?.usuario == null || f.secreto == null || !online.Configurado)
            return Componer(f);

        string password;
        // If the stored secret cannot be decrypted, the stored state is returned without
        // contacting the server.
        try { password = SecretBox.Descifrar(f.secreto); }
        catch { return Componer(f); }

        var r = await online.RevalidarAsync(f.usuario, password, Fingerprint.Huella(), VersionApp());
        // A null answer keeps the stored cache and grace period untouched. Grace keeps counting
        // from the last successful revalidation.
        if (r == null)
            return await AjustarFinal(c, Componer(f)); // sigue la caché anterior

        // Bloqueo POR EQUIPO: si el servidor marca la licencia como ocupada
        // por otro equipo o liberada, se quitan las credenciales de esta PC.
        if (string.Equals(r.EstadoAsiento, "ocupado", StringComparison.OrdinalIgnoreCase)
            || string.Equals(r.EstadoAsiento, "liberado", StringComparison.OrdinalIgnoreCase))
        {
            // This clears the credentials, the cache and the grace period on this PC. The .lic
            // columns are kept, so the rebuilt state can still reflect a valid file.
            await Desactivar(c);                     // adiós a las credenciales de esta PC
            var fila = await LeerAsync(c);
            var bloq = Componer(fila) with
            {
                Valida = false,
                PuedeActualizar = false,
                Motivo = string.IsNullOrWhiteSpace(r.Mensaje)
                    ? "Esta licencia ya está activa en otro equipo. Libera el equipo anterior o usa otra licencia."
                    : r.Mensaje,
            };
            return await AjustarFinal(c, bloq);
        }

        // If the server's date cannot be read, this is null, and the cache's own Vence is what
        // EvaluarEstado later reads.
        DateTime? vence = DateTime.TryParse(r.Vence, out var v) ? v.Date : null;

        var cache = SecretBox.Cifrar(System.Text.Json.JsonSerializer.Serialize(r));
        var ahora = DateTime.UtcNow;
        // Every successful answer restarts grace at now plus GraciaDias. Revalidating on day 3
        // with the default 10 extends grace to day 13.
        await c.ExecuteAsync(@"
            UPDATE licencia SET
                cache=@cache, cliente=@cliente, tipo=@tipo, vence=@vence,
                revalidado_en=@ahora, gracia_hasta=@gracia
            WHERE id=1",
            new
            {
                cache,
                cliente = r.Cliente,
                tipo = r.Tipo,
                vence,
                ahora,
                gracia = ahora.AddDays(_graciaDias),
            });
        // The row is re-read so the state reflects what was just written rather than the server
        // answer alone.
        var estado = Componer(await LeerAsync(c));
        // Tope de versión: si hay tope con licencia válida, se GUARDA local.
        if (estado.Valida && !string.IsNullOrWhiteSpace(estado.VersionTope))
            await c.ExecuteAsync("UPDATE licencia SET version_tope=@vt WHERE id=1", new { vt = estado.VersionTope });
        return await AjustarFinal(c, estado);
    }

    /// <summary>Arma el estado a partir de la fila guardada (incluida la caché en línea cifrada).</summary>
    private Estado Componer(Fila? f)
    {
        LicenciaOnline.Respuesta? cache = null;
        // A cache that cannot be decrypted or deserialized is treated as absent rather than as an
        // error.
        if (f?.cache is { Length: > 0 })
        {
            try { cache = System.Text.Json.JsonSerializer.Deserialize<LicenciaOnline.Respuesta>(SecretBox.Descifrar(f.cache)); }
            catch { cache = null; }
        }
        return ConFallback(EvaluarEstado(
            Fingerprint.Huella(),
            Fingerprint.HuellaLegible(),
            f?.contenido,
            cache,
            !string.IsNullOrWhiteSpace(f?.usuario),
            f?.revalidado_en,
            f?.gracia_hasta,
            f?.tipo,
            f?.vence,
            f?.cliente,
            f?.version_tope,
            VersionApp(),
            DateTime.UtcNow));
    }

    /// <summary>
    /// Decide validez, menú al día y mensaje.
    /// Puro (sin I/O) y público para que se pueda probar sin levantar la app.
    /// </summary>
    public static Estado EvaluarEstado(
        string huella,
        string huellaLegible,
        string? contenidoLic,
        LicenciaOnline.Respuesta? cache,
        bool tieneCreds,
        DateTime? revalidadoEn,
        DateTime? graciaHasta,
        string? tipoCol,
        DateTime? venceCol,
        string? clienteCol,
        string? versionTopeGuardado,
        string versionActual,
        DateTime ahoraUtc)
    {
        var hoy = ahoraUtc.Date;

        // 1) Archivo .lic (datos del cliente, siempre verificable offline).
        bool licValida = false;
        DateTime? licVence = null;
        string? cliente = null, tipoBase = null;
        if (!string.IsNullOrWhiteSpace(contenidoLic))
        {
            var v = Licencia.Verificar(contenidoLic!, huella);
            licValida = v.Valida;
            licVence = v.Vence;
            cliente = v.Cliente;
            tipoBase = v.Tipo;
        }

        // 2) Suscripción online (cache).
        var enGracia = graciaHasta != null && ahoraUtc <= graciaHasta;
        // This is true only when a cache exists and now is within graciaHasta. It is also what the
        // returned state reports as EnLinea.
        var cacheInvalida = cache != null && enGracia;
        // Once grace has run out, a stored cache asks for reconnection instead of validating. A
        // cache that was never stored never sets this.
        var necesitaReconectar = cache != null && !enGracia;

        // Parsing uses the current culture, and only the date part is kept.
        var cacheVence = DateTime.TryParse(cache?.Vence, out var cv) ? (DateTime?)cv.Date : null;
        // Sin fecha confiable → no bloquear (misma regla que la demo local):
        // bloquear estaciones por datos ilegibles sale demasiado caro.
        bool CacheAlDia = cacheVence is { } cv2 ? cv2 >= hoy : true;
        // The online cache only counts while it exists, the grace period has not ended, the server
        // marked it active, and its due date is not before today. With the default of 10 grace
        // days, a cache last revalidated on day 0 stops counting after day 10, even if it is paid
        // up.
        var cacheVigente = (cacheInvalida && cache!.Activa) && CacheAlDia;

        // 3) Validez global: alguna de las dos rutas vigentes.
        bool valida = cacheVigente || licValida;

        // 4) Datos "efectivos": el caché en línea gana por encima del archivo
        //    (la suscripción puede renovarse sola), salvo que el archivo esté
        //    vigente y el caché no.
        string? tipoEf; DateTime? venceEf; string? clienteEf;
        // A current cache decides type, expiry and client. Failing that, a valid .lic decides
        // them. Otherwise each field falls back through cache, then stored columns, then the .lic,
        // so the screen still shows the last known data.
        if (cacheVigente) { tipoEf = cache!.Tipo; venceEf = cacheVence; clienteEf = cache.Cliente; }
        else if (licValida) { tipoEf = tipoBase; venceEf = licVence; clienteEf = cliente; }
        else { tipoEf = cache?.Tipo ?? tipoCol ?? tipoBase; venceEf = cacheVence ?? venceCol ?? licVence; clienteEf = cache?.Cliente ?? clienteCol ?? cliente; }

        // Additions are blocked only for an effective "demo" type that is not valid. A lapsed real
        // license never blocks additions here.
        bool esDemo = string.Equals(tipoEf, "demo", StringComparison.OrdinalIgnoreCase) && !valida;

        // The order matters. A valid state wins first. Next comes an explicit inactive answer from
        // the server, then expired grace, then "expired" when there are credentials or a file. The
        // "not configured" text shows only when there is neither.
        string motivo =
            valida ? (venceEf is null ? "Licencia activa (no vence)." : $"Licencia activa hasta {venceEf:yyyy-MM-dd}.")
            : cache != null && !cache.Activa ? (string.IsNullOrWhiteSpace(cache.Mensaje) ? "La licencia no está activa." : cache.Mensaje)
            : necesitaReconectar ? "No se ha podido verificar la licencia en línea; conéctate a internet para renovarla."
            : (tieneCreds || !string.IsNullOrWhiteSpace(contenidoLic)) ? "La licencia venció o no está activa."
            : "Todavía no se ha configurado la licencia.";

        // 5) Versión al día: el mayor de los topes de cada fuente.
        //    Sin licencia válida no se mueve nada (se queda como estaba).
        string? topeEf = valida
            ? Combinar(versionTopeGuardado, cache?.Version)
            : versionTopeGuardado;

        return new Estado(
            Valida: valida,
            PuedeActualizar: valida,
            BloqueaAltas: esDemo,
            Motivo: motivo,
            Cliente: clienteEf,
            Tipo: tipoEf,
            Vence: venceEf,
            SeatsCompradas: cache?.SeatsCompradas ?? 0,
            SeatsActivadas: cache?.SeatsActivadas ?? 0,
            TieneCredenciales: tieneCreds,
            EnLinea: cacheInvalida,
            DentroDeGracia: enGracia,
            NecesitaReconectar: necesitaReconectar,
            RevalidadoEn: revalidadoEn,
            GraciaHasta: graciaHasta,
            VersionActual: versionActual,
            VersionOnline: cache?.Version,
            VersionTope: topeEf,
            CompraAnual: cache?.CompraAnual,
            CompraPerpetua: cache?.CompraPerpetua,
            CompraRenovacion: cache?.CompraRenovacion,
            RenovacionDescuento: cache?.RenovacionDescuento ?? 0,
            Huella: huella,
            HuellaLegible: huellaLegible);
    }

    /// <summary>
    /// Avisa por correo al soporte cuando una licencia anual vence dentro de
    /// los próximos 30 días. El soporte avisa al cliente. Se lleva el control
    /// por fecha de vencimiento (local, se reinicia sola al renovar).
    /// </summary>
    public async Task RevisarAvisoVencimientoAsync()
    {
        // This goes through the full state, so a clock or integrity block also suppresses the
        // notice.
        var e = await EstadoAsync();
        if (!e.Valida || e.Vence is null) return;
        if (!string.Equals(e.Tipo, "anual", StringComparison.OrdinalIgnoreCase)) return;

        var vence = e.Vence.Value;
        // Both sides are whole dates, so the result is an exact day count. Expiry today gives 0,
        // and tomorrow gives 1.
        var dias = (int)Math.Ceiling((vence.Date - DateTime.UtcNow.Date).TotalDays);

        // Solo en la ventana de los 30 días previos al vencimiento.
        if (dias < 0 || dias > 30) return;

        // Una sola vez por fecha de vencimiento (si el envío falla, se reintenta otra vez).
        using var c = await db.OpenAsync();
        var ultimo = await c.QueryFirstOrDefaultAsync<DateTime?>("SELECT aviso_vence FROM licencia WHERE id=1");
        // One notice per expiry date. A renewal stores a new date, which opens a new notice window
        // without any reset.
        if (ultimo is { } u && u.Date == vence.Date) return;

        var enviado = await CorreoService.EnviarAvisoLicenciaAsync(db, e.Cliente, vence, dias, e.CompraRenovacion, e.RenovacionDescuento);
        // The date is recorded only after a successful send. A failed send is retried on the next
        // check.
        if (enviado)
            await c.ExecuteAsync("UPDATE licencia SET aviso_vence=@v WHERE id=1", new { v = vence.Date });
    }

    private static async Task Desactivar(IDbConnection c) => await c.ExecuteAsync(
        "UPDATE licencia SET usuario=NULL, secreto=NULL, cache=NULL, revalidado_en=NULL, gracia_hasta=NULL WHERE id=1");

    /// <summary>
    /// Última capa sobre cualquier estado (online, demo o sin credenciales):
    /// el candado del reloj y la comprobación de integridad del programa.
    /// </summary>
    private async Task<Estado> AjustarFinal(IDbConnection c, Estado e)
    {
        // The clock check runs first and integrity second. When both fail, the integrity message
        // is the one shown.
        e = await AjustarPorReloj(c, e);
        // BloqueaAltas is recomputed here so a damaged real license is invalidated without being
        // treated as a demo.
        if (Integridad.Revisar() == Integridad.Resultado.Alterado)
            // BloqueaAltas EXPLÍCITO: se bloquea si es demo o si ya venía
            // bloqueado; una licencia real dañada no se bloquea por ser demo.
            e = e with
            {
                Valida = false,
                PuedeActualizar = false,
                BloqueaAltas = string.Equals(e.Tipo, "demo", StringComparison.OrdinalIgnoreCase) || e.BloqueaAltas,
                Motivo = "No se pudo verificar que el programa esté intacto. Reinstala Marchante desde el instalador original.",
            };
        return e;
    }

    /// <summary>
    /// Candado anti-reloj-atrasado. Se toma como referencia la marca de reloj
    /// guardada (cifrada en la BD) y la fecha de la última venta: si la fecha
    /// del sistema quedó más de 1 día antes de esa referencia, la licencia no
    /// vale; si no, se guarda la fecha más reciente como nueva marca.
    /// </summary>
    private async Task<Estado> AjustarPorReloj(IDbConnection c, Estado e)
    {
        var ahora = DateTime.UtcNow;
        // This stays MinValue when the mark is missing, cannot be decrypted or cannot be parsed.
        // Read errors are logged and do not block.
        DateTime visto = DateTime.MinValue;
        try
        {
            var blob = await c.ExecuteScalarAsync<byte[]?>("SELECT reloj FROM licencia WHERE id=1");
            // The mark is written as round-trip "o" text in UTC, so it is parsed with
            // RoundtripKind to keep its kind.
            if (blob is { Length: > 0 }
                && DateTime.TryParse(SecretBox.Descifrar(blob),
                       System.Globalization.CultureInfo.InvariantCulture,
                       System.Globalization.DateTimeStyles.RoundtripKind, out var d))
                visto = d.ToUniversalTime();
        }
        catch (Exception ex) { Logs.Omitido("Reloj: leer marca", ex); }

        // La última venta registrada también cuenta como prueba de uso real.
        try
        {
            var ultimaVenta = await c.ExecuteScalarAsync<DateTime?>("SELECT MAX(creado_en) FROM ventas");
            // A sale newer than the stored mark raises the reference. Deleting or corrupting the
            // mark alone therefore does not lift the check while sales exist.
            if (ultimaVenta is { } uv && uv > visto) visto = uv;
        }
        catch (Exception ex) { Logs.Omitido("Reloj: última venta", ex); }

        // Reloj bueno (o sin marca todavía): guardar y seguir adelante.
        if (visto == DateTime.MinValue || ahora >= visto.AddDays(-1))
        {
            // The mark only moves forward. When the tolerated clock is behind the reference, the
            // reference is rewritten unchanged.
            var buena = ahora > visto ? ahora : visto;
            try { await c.ExecuteAsync("UPDATE licencia SET reloj=@b WHERE id=1", new { b = SecretBox.Cifrar(buena.ToUniversalTime().ToString("o")) }); }
            catch (Exception ex) { Logs.Omitido("Reloj: guardar marca", ex); }
            return e;
        }

        // No guardar la marca aquí: se sobreescribiría con el reloj malo.
        return e with
        {
            Valida = false,
            PuedeActualizar = false,
            BloqueaAltas = string.Equals(e.Tipo, "demo", StringComparison.OrdinalIgnoreCase) || e.BloqueaAltas,
            Motivo = "La fecha del equipo parece estar atrasada. Ajusta la fecha y hora de Windows; si tienes internet, revalida la licencia.",
        };
    }

    public static string VersionApp()
    {
        var v = typeof(LicenciaServicio).Assembly.GetName().Version;
        // Only major.minor.build are kept, and a missing assembly version reports "0.0.0".
        return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
    }

    /// <summary>Toma el mayor de dos topes de versión.</summary>
    internal static string? Combinar(string? a, string? b)
    {
        // An empty side yields the other side unchanged, which may itself be null.
        if (string.IsNullOrWhiteSpace(a)) return b;
        if (string.IsNullOrWhiteSpace(b)) return a;
        // Equal versions return the first argument.
        return UpdatePackage.Comparar(a, b) < 0 ? b : a;
    }

    public sealed record Estado(
        bool Valida, bool PuedeActualizar, bool BloqueaAltas, string Motivo,
        string? Cliente, string? Tipo, DateTime? Vence,
        int SeatsCompradas, int SeatsActivadas,
        bool TieneCredenciales, bool EnLinea, bool DentroDeGracia, bool NecesitaReconectar,
        DateTime? RevalidadoEn, DateTime? GraciaHasta,
        string VersionActual, string? VersionOnline, string? VersionTope,
        string? CompraAnual, string? CompraPerpetua,
        string? CompraRenovacion, int RenovacionDescuento,
        string Huella, string HuellaLegible);

    private sealed class Fila
    {
        public string? contenido { get; set; }
        public string? cliente { get; set; }
        public string? tipo { get; set; }
        public DateTime? vence { get; set; }
        public string? usuario { get; set; }
        public byte[]? secreto { get; set; }
        public byte[]? cache { get; set; }
        public DateTime? revalidado_en { get; set; }
        public DateTime? gracia_hasta { get; set; }
        public DateTime? demo_inicio { get; set; }
        public DateTime? demo_online_inicio { get; set; }
        public string? version_tope { get; set; }
    }
}
