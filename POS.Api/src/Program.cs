using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
#if WINDOWS
using System.Drawing;
using System.Windows.Forms;
#endif
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using POS.Api.Data;
using POS.Api.Endpoints;
using POS.Api.Services;

namespace POS.Api;

internal static class Program
{
    // El host se guarda aqui para poder leer su configuracion (puerto) desde la bandeja.
    private static WebApplication? _app;

    // --- Asistente: crear la base de datos en MariaDB (modo --setup-db) -----------
    // Crea la base, el usuario del POS y las tablas.
    private static void RunSetupDb(string[] args)
    {
        // El host no arranca en este modo, asi que no hay WinForms inicializado:
        // lo dejamos listo aqui antes de pedir la clave de root (caja visual).
#if WINDOWS
        ApplicationConfiguration.Initialize();
#endif
        try
        {
            var cfg = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: false)
                .AddEnvironmentVariables()
                .Build();
            var cs = cfg.GetConnectionString("Maria")
                     ?? throw new Exception("Falta ConnectionStrings:Maria en appsettings.json");
            var csb = new MySqlConnector.MySqlConnectionStringBuilder(cs);
            var db = string.IsNullOrEmpty(csb.Database) ? "pos" : csb.Database;
            var appUser = string.IsNullOrEmpty(csb.UserID) ? "pos_app" : csb.UserID;
            var appPass = csb.Password ?? "";
            var server = string.IsNullOrEmpty(csb.Server) ? "localhost" : csb.Server;
            var port = csb.Port == 0 ? (uint)3306 : csb.Port;

            var rootPass = GetArg(args, "--root-pass=") ?? PedirClave($"Clave de 'root' de MariaDB en {server}:{port}");
            if (rootPass == null) return;              // cancelo

            // 1) Crear la base y el usuario del POS (conectando como root)
            var rootCsb = new MySqlConnector.MySqlConnectionStringBuilder
            {
                Server = server, Port = port, UserID = "root", Password = rootPass,
                AllowUserVariables = true, ConnectionTimeout = 8
            };
            using (var c = new MySqlConnector.MySqlConnection(rootCsb.ConnectionString))
            {
                c.Open();
                var passSql = appPass.Replace("'", "''");
                var dbSql = db.Replace("`", "``");
                var userSql = appUser.Replace("'", "''");
                Ejecutar(c, $"CREATE DATABASE IF NOT EXISTS `{dbSql}` CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci;");
                Ejecutar(c, $"CREATE USER IF NOT EXISTS '{userSql}'@'localhost' IDENTIFIED BY '{passSql}';");
                Ejecutar(c, $"CREATE USER IF NOT EXISTS '{userSql}'@'%' IDENTIFIED BY '{passSql}';");
                Ejecutar(c, $"GRANT ALL PRIVILEGES ON `{dbSql}`.* TO '{userSql}'@'localhost';");
                Ejecutar(c, $"GRANT ALL PRIVILEGES ON `{dbSql}`.* TO '{userSql}'@'%';");
                Ejecutar(c, "FLUSH PRIVILEGES;");
            }

            // 2) Crear las tablas en la base nueva
            var schema = LeerSchema();
            var appCsb = new MySqlConnector.MySqlConnectionStringBuilder(rootCsb.ConnectionString) { Database = db };
            using (var c = new MySqlConnector.MySqlConnection(appCsb.ConnectionString))
            {
                c.Open();
                foreach (var stmt in DividirSql(schema)) Ejecutar(c, stmt);
            }

            int tablas;
            using (var c = new MySqlConnector.MySqlConnection(appCsb.ConnectionString)) { c.Open();
                using var q = new MySqlConnector.MySqlCommand("SELECT COUNT(*) FROM information_schema.tables WHERE table_schema=@db", c);
                q.Parameters.AddWithValue("@db", db);
                tablas = Convert.ToInt32(q.ExecuteScalar()); }

#if WINDOWS
            MessageBox.Show($"Base '{db}' lista. Tablas: {tablas}.\n\nUsuario del POS:  admin / admin123",
                "POS - Configuracion de base", MessageBoxButtons.OK, MessageBoxIcon.Information);
#else
            Aviso($"Base '{db}' lista. Tablas: {tablas}.\n\nUsuario del POS:  admin / admin123");
#endif
        }
        catch (Exception ex)
        {
            try { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "pos-setup-error.log"), ex.ToString()); } catch { }
            var extra = ex.Message.Contains("connect", StringComparison.OrdinalIgnoreCase)
                ? "\n\nNo pude conectar a MariaDB. Verifica que MariaDB este INSTALADO y el servicio corriendo." : "";
#if WINDOWS
            MessageBox.Show("No se pudo configurar la base:\n\n" + ex.Message + extra + "\n\nDetalle en pos-setup-error.log",
                "POS - Configuracion de base", MessageBoxButtons.OK, MessageBoxIcon.Error);
#else
            Aviso("No se pudo configurar la base:\n\n" + ex.Message + extra + "\n\nDetalle en pos-setup-error.log");
#endif
        }
    }

    private static void Ejecutar(MySqlConnector.MySqlConnection c, string sql)
    {
        using var cmd = new MySqlConnector.MySqlCommand(sql, c);
        cmd.ExecuteNonQuery();
    }

    // --- Actualizacion (modo --migrate): aplica upgrade.sql sin tocar lo que ya hay ---
    // Las sentencias que fallan se omiten.
    private static int RunMigrate()
    {
        try
        {
            var cfg = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: false).AddEnvironmentVariables().Build();
            var cs = cfg.GetConnectionString("Maria") ?? throw new Exception("Falta ConnectionStrings:Maria en appsettings.json");
            var aplicadas = AplicarUpgrade(cs);
            Log($"Migracion aplicada. Sentencias: {aplicadas}.");
            return 0;
        }
        catch (Exception ex)
        {
            Log("Migracion fallo: " + ex);
            try { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "pos-migrate-error.log"), ex.ToString()); } catch { }
            return 13;
        }
    }

    private static int AplicarUpgrade(string cs)
    {
        var path = RutaSql("upgrade.sql");
        if (path == null) return 0;
        var script = File.ReadAllText(path);
        using var c = new MySqlConnector.MySqlConnection(cs);
        c.Open();
        var n = 0;
        foreach (var stmt in DividirSql(script))
        {
            var up = stmt.TrimStart().ToUpperInvariant();
            // Se omiten CREATE DATABASE y USE: el script se aplica sobre la base de la conexion.
            if (up.StartsWith("CREATE DATABASE") || up.StartsWith("USE ")) continue;
            try { Ejecutar(c, stmt); n++; }
            catch { /* ya aplicada o cosmetica: se omite, no debe bloquear la actualizacion */ }
        }
        return n;
    }

    private static string? RutaSql(string nombre)
    {
        foreach (var ruta in new[] {
            Path.Combine(AppContext.BaseDirectory, "database", nombre),
            Path.Combine(AppContext.BaseDirectory, "..", "database", nombre) })
            if (File.Exists(ruta)) return ruta;
        return null;
    }

    // --- Helpers del asistente ---
    private static string? GetArg(string[] args, string prefijo)
    {
        foreach (var a in args)
            if (a.StartsWith(prefijo, StringComparison.OrdinalIgnoreCase)) return a[prefijo.Length..];
        return null;
    }

    private static string LeerSchema()
    {
        foreach (var candidate in new[] {
            Path.Combine(AppContext.BaseDirectory, "database", "schema.sql"),
            Path.Combine(AppContext.BaseDirectory, "..", "database", "schema.sql") })
            if (File.Exists(candidate)) return File.ReadAllText(candidate);
        throw new Exception("No encuentro database\\schema.sql junto al ejecutable.");
    }

    // Parte el SQL en sentencias ejecutables: quita lineas de SOLO-comentario y divide por ';'.
    // Los comentarios incrustados en medio de una sentencia los traga el propio motor SQL.
    private static IEnumerable<string> DividirSql(string sql)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var line in sql.Replace("\r", "").Split('\n'))
            if (!line.TrimStart().StartsWith("--")) sb.Append(line).Append('\n');
        foreach (var parte in sb.ToString().Split(';'))
        {
            var t = parte.Trim();
            if (t.Length > 0) yield return t;
        }
    }

#if !WINDOWS
    // Sin WinForms: la clave se pide en la consola y los avisos van a la consola y al log.
    private static string? PedirClave(string prompt)
    {
        Console.Write(prompt + ": ");
        return Console.ReadLine();
    }

    private static void Aviso(string m)
    {
        Console.WriteLine(m);
        Log(m);
    }
#else
    private static string? PedirClave(string prompt)
    {
        using var f = new Form { Text = "POS - Configuracion", Width = 400, Height = 175,
            FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen,
            MinimizeBox = false, MaximizeBox = false };
        var lbl = new Label { Left = 12, Top = 15, Width = 360, Height = 30, Text = prompt };
        var txt = new TextBox { Left = 12, Top = 50, Width = 360, UseSystemPasswordChar = true };
        var ok = new Button { Text = "Aceptar", Left = 216, Top = 90, Width = 75, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancelar", Left = 297, Top = 90, Width = 75, DialogResult = DialogResult.Cancel };
        f.Controls.Add(lbl); f.Controls.Add(txt); f.Controls.Add(ok); f.Controls.Add(cancel);
        f.AcceptButton = ok; f.CancelButton = cancel;
        return f.ShowDialog() == DialogResult.OK ? txt.Text : null;
    }
#endif

    private static string LogPath => Path.Combine(AppContext.BaseDirectory, "pos.log");

    private static void Log(string m)
    {
        try { File.AppendAllText(LogPath, $"{DateTime.Now:HH:mm:ss}  {m}{Environment.NewLine}"); }
        catch { /* el log nunca debe tumbar el programa */ }
        Logs.Info(m);
    }

    [STAThread]
    private static void Main(string[] args)
    {
        // Red de seguridad: todo lo no atrapado va al log.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Logs.Error("UnhandledException", e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject?.ToString() ?? "desconocido"));
        TaskScheduler.UnobservedTaskException += (_, e) =>
        { Logs.Error("UnobservedTaskException", e.Exception); e.SetObserved(); };

        // Modo especial: asistente para crear la base de datos (no arranca el servidor)
        if (args.Any(a => a.Equals("--setup-db", StringComparison.OrdinalIgnoreCase)))
        {
            RunSetupDb(args);
            return;
        }

        // Modo especial: aplicar cambios de esquema/datos (actualizacion sin perder datos)
        if (args.Any(a => a.Equals("--migrate", StringComparison.OrdinalIgnoreCase)))
            Environment.Exit(RunMigrate());

        try
        {
            try { File.WriteAllText(LogPath, $"POS arrancando {DateTime.Now}{Environment.NewLine}"); }
            catch { /* si no puede escribir el log, arranca igual */ }

            _app = BuildApp(args);

            // Aplica upgrade.sql al arrancar; best-effort.
            try
            {
                var cs = _app.Configuration.GetConnectionString("Maria");
                if (!string.IsNullOrEmpty(cs))
                {
                    var n = AplicarUpgrade(cs);
                    Log($"Migracion: {n} sentencias aplicadas.");
                }
            }
            catch (Exception ex) { Log("Migracion omitida: " + ex.Message); }

            // Precarga del espejo del catálogo antes de aceptar la primera venta. Best-effort.
            try { _app.Services.GetRequiredService<CatalogoCache>().CargarAsync().GetAwaiter().GetResult(); }
            catch (Exception ex) { Log("CatalogoCache: carga inicial diferida. " + ex.Message); }

            _app.Start();
            var url = LocalUrl();
            Log("Servidor escuchando. UI local: " + url);

            AbrirNavegador(url);

#if WINDOWS
            // WinForms: icono de bandeja con menu. Si el host se detiene (p. ej. el actualizador
            // llama StopApplication), el bucle de la bandeja termina y el proceso sale.
            ApplicationConfiguration.Initialize();
            var tray = CrearTray(url);
            _app.Lifetime.ApplicationStopping.Register(() => System.Windows.Forms.Application.Exit());
            try
            {
                Log("Bandeja lista. Aplicación corriendo.");
                System.Windows.Forms.Application.Run();
                _app.StopAsync().GetAwaiter().GetResult();
                Log("POS cerrado normalmente.");
            }
            finally
            {
                tray?.Dispose();
            }
#else
            // Sin bandeja: corre hasta que se detenga (Ctrl+C, SIGTERM o StopApplication).
            Log("Aplicación corriendo. Ctrl+C para detener.");
            _app.WaitForShutdown();
            Log("POS cerrado normalmente.");
#endif
        }
        catch (Exception ex)
        {
            // Si algo falla en el arranque, el .exe debe DECIRLO.
            var logPath = Path.Combine(AppContext.BaseDirectory, "pos-error.log");
            try { File.WriteAllText(logPath, ex.ToString()); } catch { }
            Log("ERROR: " + ex.Message);
            var hint = ex.Message.Contains("address", StringComparison.OrdinalIgnoreCase) ||
                       ex.Message.Contains("in use", StringComparison.OrdinalIgnoreCase)
                ? "\n\nProbable causa: ya hay otra instancia de POS abierta (revisa la bandeja) o el puerto 5177 está ocupado."
                : "";
#if !WINDOWS
            Aviso("No se pudo iniciar el POS:\n\n" + ex.Message + hint + "\n\nDetalle guardado en pos-error.log");
#else
            try
            {
                System.Windows.Forms.MessageBox.Show(
                    "No se pudo iniciar el POS:\n\n" + ex.Message + hint + "\n\nDetalle guardado en pos-error.log",
                    "POS", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
            catch { }
#endif
        }
    }

    private static WebApplication BuildApp(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var port = builder.Configuration.GetValue<int?>("Pos:Puerto") ?? 5177;
        // Por defecto escucha en TODAS las interfaces: así un celular/tablet en la misma red
        // (o por Tailscale, red virtual 100.x) puede abrir el POS en http://IP100.../?movil=1
        var bind = builder.Configuration.GetValue<string>("Pos:Bind") ?? "0.0.0.0";
        builder.WebHost.UseUrls($"http://{bind}:{port}");

        // Registrar DI
        builder.Services.AddSingleton<Db>();
        builder.Services.AddSingleton<BasculaHub>();
        builder.Services.AddSingleton<CatalogoCache>();
        builder.Services.AddSingleton<Security.ClaveDatos>();
        builder.Services.AddSingleton<ImpresionService>();
        builder.Services.AddHostedService<BasculaService>(); // Arranca en bg

        // CORS para el servidor de desarrollo del frontend
        builder.Services.AddCors(o => o.AddDefaultPolicy(p =>
            p.WithOrigins("http://localhost:5173", "http://127.0.0.1:5173")
             .AllowAnyHeader().AllowAnyMethod()));

        // Sesiones (tokens en memoria)
        builder.Services.AddSingleton<TokenStore>();
        builder.Services.AddSingleton<LoginThrottle>();
        // Clientes HTTP de Mercado Pago
        builder.Services.AddHttpClient<MercadoPagoPointClient>();
        builder.Services.AddHttpClient<MercadoPagoOAuth>();
        // Licenciamiento
        builder.Services.AddHttpClient<LicenciaOnline>();
        builder.Services.AddTransient<LicenciaServicio>();
        // Auto-actualizador
        builder.Services.AddHttpClient<Actualizador>();
        builder.Services.AddHostedService<ActualizadorBackground>();
        builder.Services.AddHostedService<LicenciaBackground>();
        // Cliente HTTP generico
        builder.Services.AddHttpClient();
        // Relay de Mercado Pago en segundo plano
        builder.Services.AddHostedService<RelayMpBackground>();

        var app = builder.Build();

        // Middleware global de excepciones → 500 JSON
        app.Use(async (ctx, next) =>
        {
            try { await next(); }
            catch (Exception ex)
            {
                // Entrada duplicada (UQ del SKU/código): mensaje claro y 409, no un 500 genérico.
                var sqlEx = ex as MySqlConnector.MySqlException ?? ex.InnerException as MySqlConnector.MySqlException;
                if (sqlEx != null && sqlEx.Number == 1062)
                {
                    Logs.Warn($"409 dato repetido {ctx.Request.Method} {ctx.Request.Path} :: {sqlEx.Message}");
                    if (!ctx.Response.HasStarted)
                    {
                        // "Duplicate entry 'X' for key 'pos.productos.uq_skp'" → dato y campo.
                        var m = System.Text.RegularExpressions.Regex.Match(
                            sqlEx.Message, @"Duplicate entry '(.*)' for key '(?:[^']*\.)?([^']+)'");
                        string dato = m.Success ? m.Groups[1].Value : "";
                        string llave = m.Success ? m.Groups[2].Value.ToLowerInvariant() : "";
                        string msg =
                            llave.Contains("sku") ? $"Ya existe un producto con el SKU «{dato}». Usa otro SKU o edita el producto que ya lo tiene." :
                            llave.Contains("codigo") ? $"El código de barras «{dato}» ya está registrado en otro producto." :
                            llave.Contains("usuario") ? $"Ya existe el usuario «{dato}». Elige otro nombre de usuario." :
                            llave.Contains("caja_abierta") ? "Esa caja ya tiene un turno abierto." :
                            llave.Contains("cajas") ? $"Ya existe una caja llamada «{dato}»." :
                            llave.Contains("mesas") ? $"Ya existe la mesa «{dato}»." :
                            "Ese dato ya existe" + (dato.Length > 0 ? $" («{dato}»)" : "") + " y no se puede repetir.";
                        ctx.Response.StatusCode = 409;
                        ctx.Response.ContentType = "application/json";
                        await ctx.Response.WriteAsJsonAsync(new { error = msg });
                    }
                    return;
                }
                Logs.Error($"{ctx.Request.Method} {ctx.Request.Path}", ex);
                if (!ctx.Response.HasStarted)
                {
                    ctx.Response.StatusCode = 500;
                    ctx.Response.ContentType = "application/json";
                    await ctx.Response.WriteAsJsonAsync(new { error = "Error interno del servidor." });
                }
            }
        });
        app.UseCors();
        app.UseWebSockets();

        // Frontend estático React
        var contentTypes = new FileExtensionContentTypeProvider();
        contentTypes.Mappings[".webmanifest"] = "application/manifest+json";

        // Si existe la carpeta física wwwroot (con index.html) junto al exe, GANA sobre
        // el wwwroot embebido en el exe. Si no existe, se usa el embebido.
        IFileProvider? staticFiles = null;
        string physWeb = Path.Combine(AppContext.BaseDirectory, "wwwroot");
        if (File.Exists(Path.Combine(physWeb, "index.html")))
        {
            staticFiles = new PhysicalFileProvider(physWeb);
            Log("Frontend: carpeta física " + physWeb);
        }
        else
        {
            try
            {
                var embedded = new ManifestEmbeddedFileProvider(typeof(Program).Assembly, "wwwroot");
                if (embedded.GetFileInfo("index.html").Exists)
                {
                    staticFiles = embedded;
                    Log("Frontend: embebido en el EXE.");
                }
            }
            catch (Exception fe) { Log("Frontend embebido no disponible: " + fe.Message); }
        }

        if (staticFiles != null)
        {
            app.Environment.WebRootFileProvider = staticFiles;
            app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = staticFiles });
            app.UseStaticFiles(new StaticFileOptions { FileProvider = staticFiles, ContentTypeProvider = contentTypes });
        }
        else
        {
            Log("Frontend NO encontrado. Corre BUILD.bat y ejecuta publish\\POS.exe.");
        }

        // Inactividad del cajero: cierra la sesión tras N min sin actividad/peticiones.
        var idleMin = app.Configuration.GetValue<int?>("Pos:SesionIdleMinutos") ?? 30;
        var tokens = app.Services.GetRequiredService<TokenStore>();
        tokens.IdleMinutos = idleMin > 0 ? idleMin : 30;
        Log($"Sesion: cierre por inactividad a los {tokens.IdleMinutos} min.");

        // Endpoints
        // Autenticacion: todo /api/* (salvo login y health) exige token de sesion.
        // Rutas que el celular/tablet necesita sin login (atajo y entrada por QR).
        app.Use(async (ctx, next) =>
        {
            var path = (ctx.Request.Path.Value ?? "").ToLowerInvariant();
            // Anonimo: todo lo que no es /api/, login, health, OAuth callback (viene del browser de MP sin
            // token del POS), webhook de MP (viene de internet sin token), y
            // acceso al picker de complementos por QR desde telefono.
            var metodo = ctx.Request.Method;
            bool anonimoPuntual =
                // GET /api/licencia — el switcher de la UI lo lee antes del login
                (metodo == "GET" && path.StartsWith("/api/licencia"))
                // GET /api/cajas — idem, el login screen usa el preview
                || (metodo == "GET" && path == "/api/cajas")
                // GET /api/negocio/marca y /logo — render sin login
                || (metodo == "GET" && (path == "/api/negocio/marca" || path == "/api/negocio/logo"))
                // GET /api/productos/{id}/imagen — fotos son publicas dentro del POS
                || (metodo == "GET" && path.StartsWith("/api/productos/") && path.EndsWith("/imagen"));
            bool azul = !path.StartsWith("/api/") ||
                path.StartsWith("/api/health") || path.StartsWith("/api/usuarios/login") ||
                path.StartsWith("/api/pago-mp/oauth/callback") || path == "/api/pago-mp/webhook" ||
                path.StartsWith("/api/complementos") ||          // el celular llama con no-cors y sin token
                anonimoPuntual;                                   // lecturas publicas (UI pre-login)
            if (!azul)
            {
                var tk = ctx.RequestServices.GetRequiredService<TokenStore>();
                var hdr = ctx.Request.Headers["X-POS-Token"].FirstOrDefault();
                if (!tk.Validar(hdr, out var usr) || usr == null)
                {
                    ctx.Response.StatusCode = 401;
                    ctx.Response.ContentType = "application/json";
                    await ctx.Response.WriteAsJsonAsync(new { error = "Sesión expirada o no autorizada." });
                    return;
                }
                // Autorizacion: ademas estar logueado, cada accion exige su permiso
                // (ver Autorizacion.PermisoRequerido). Cierra escalada de privilegios.
                var permiso = Autorizacion.PermisoRequerido(metodo, path);
                if (permiso != null && !Autorizacion.Tiene(usr, permiso))
                {
                    Logs.Warn($"403 {metodo} {path} — @{usr.Usuario} sin permiso '{permiso}'");
                    ctx.Response.StatusCode = 403;
                    ctx.Response.ContentType = "application/json";
                    await ctx.Response.WriteAsJsonAsync(new { error = "No tienes permiso para esta acción." });
                    return;
                }
                // Licencia de demostracion vencida: solo lectura (vender, no inventariar).
                bool mutacion = metodo == "POST" || metodo == "PUT" || metodo == "PATCH" || metodo == "DELETE";
                bool inventario = path.StartsWith("/api/inventario") || path.StartsWith("/api/productos")
                               || path.StartsWith("/api/compras") || path.StartsWith("/api/clientes");
                if (mutacion && inventario)
                {
                    LicenciaServicio.Estado? lic = null;
                    try { lic = await ctx.RequestServices.GetRequiredService<LicenciaServicio>().EstadoAsync(); }
                    catch { /* si no se puede leer el estado, no bloqueamos por esto */ }
                    if (lic?.BloqueaAltas == true)
                    {
                        Logs.Warn($"403 licencia-demo-vencida {metodo} {path}");
                        ctx.Response.StatusCode = 403;
                        ctx.Response.ContentType = "application/json";
                        await ctx.Response.WriteAsJsonAsync(new { error = "Licencia de demostración vencida: puede vender lo que ya tiene, pero no dar de alta ni modificar inventario. Renueve para continuar." });
                        return;
                    }
                }
            }
            await next();
        });

        app.MapGet("/api/health", async (Db db) =>
        {
            // /api/health hace PING a MariaDB y lo reporta en dbOk.
            bool dbOk;
            try { using var _ = await db.OpenAsync(); dbOk = true; }
            catch { dbOk = false; }
            return Results.Ok(new { ok = true, dbOk, time = DateTime.Now });
        });

        app.MapGet("/api/bascula", (BasculaHub hub) =>
            Results.Ok(new { peso = hub.PesoActual, estable = hub.Estable, estado = hub.Estado }));

        app.Map("/ws/bascula", async (HttpContext ctx, BasculaHub hub) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            var id = Guid.NewGuid();
            hub.Registrar(id, ws);
            try
            {
                var buf = new byte[256];
                while (ws.State == System.Net.WebSockets.WebSocketState.Open)
                {
                    var result = await ws.ReceiveAsync(buf, ctx.RequestAborted);
                    if (result.MessageType == System.Net.WebSockets.WebSocketMessageType.Close) break;
                }
            }
            catch { /* conexión cerrada */ }
            finally { hub.Quitar(id); }
        });

        ProductosEndpoints.MapProductos(app);
        TurnosEndpoints.MapTurnos(app);
        VentasEndpoints.MapVentas(app);
        FondaEndpoints.MapFonda(app);
        InventarioEndpoints.MapInventario(app);
        UsuariosEndpoints.MapUsuarios(app);
        ClientesEndpoints.MapClientes(app);
        ReportesEndpoints.MapReportes(app);
        AuditoriaEndpoints.MapAuditoria(app);
        FacturasEndpoints.MapFacturas(app);
        ConfigEndpoints.MapConfig(app);
        PresentacionesEndpoints.MapPresentaciones(app);
        ImpresorasEndpoints.MapImpresoras(app);
        ComplementosEndpoints.MapComplementos(app);
        CuentasPagarEndpoints.MapCuentasPagar(app);
        PagoMpEndpoints.MapPagoMp(app);
        ComprasEndpoints.MapCompras(app);
        LicenciaEndpoints.MapLicencia(app);
        RespaldoEndpoints.MapRespaldo(app);
        ActualizacionEndpoints.MapActualizacion(app);
        MantenimientoEndpoints.MapMantenimiento(app);
        SoporteEndpoints.MapSoporte(app);

        // SPA fallback: rutas del cliente /caja, /admin, /login → index.html
        if (staticFiles != null)
            app.MapFallbackToFile("index.html", new StaticFileOptions { FileProvider = staticFiles, ContentTypeProvider = contentTypes });
        else
            app.MapFallback(() => Results.Content(
                "<h1>POS</h1><p>Frontend no encontrado. Ejecuta <b>BUILD.bat</b> y abre <b>publish\\POS.exe</b>.</p>",
                "text/html; charset=utf-8"));

        return app;
    }

    // Puerto e IP local de este equipo, para abrir la misma UI por la IP de Tailscale.
    private static int Puerto() => _app?.Configuration.GetValue<int?>("Pos:Puerto") ?? 5177;

    private static string LocalUrl() => $"http://127.0.0.1:{Puerto()}/";

    private static void AbrirNavegador(string url)
    {
        // Preferimos Edge en modo ventana "kiosk" si está instalado: parece app nativa sin chrome de browser.
        // `--kiosk-printing` previene el dialog "Imprimir" o "Save As PDF" al imprimir via window.print().
        // Saldra impreso directo a la impresora predeterminada de Windows.
        try
        {
            var edge = RutaEdge();
            if (edge != null)
            {
                Process.Start(new ProcessStartInfo(edge, "--app=" + url + " --kiosk-printing")
                {
                    UseShellExecute = false,
                });
            }
            else
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            Log("No se pudo abrir el navegador: " + ex.Message);
        }
    }

    private static string? RutaEdge()
    {
        var candidatos = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "Edge", "Application", "msedge.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft", "Edge", "Application", "msedge.exe"),
        };
        foreach (var c in candidatos)
            if (File.Exists(c)) return c;
        return null;
    }

#if WINDOWS
    private static NotifyIcon CrearTray(string url)
    {
        var menu = new ContextMenuStrip();
        var abrir = new ToolStripMenuItem("Abrir POS", null, (_, _) => AbrirNavegador(url));
        abrir.Font = new Font(menu.Font, FontStyle.Bold);

        menu.Items.Add(abrir);
        menu.Items.Add("Direcciones para terminales", null, (_, _) => MostrarDirecciones());
        menu.Items.Add("Ver registro (pos.log)", null, (_, _) =>
        { try { Process.Start(new ProcessStartInfo(LogPath) { UseShellExecute = true }); } catch { } });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Salir", null, (_, _) => System.Windows.Forms.Application.Exit());

        var tray = new NotifyIcon
        {
            Icon = IconoApp(),   // icono real de la app
            Text = "POS · servidor",
            Visible = true,
            ContextMenuStrip = menu,
        };
        tray.DoubleClick += (_, _) => AbrirNavegador(url);
        try
        {
            tray.BalloonTipTitle = "POS en marcha";
            tray.BalloonTipText = "El servidor está corriendo. Doble clic aquí para abrir el POS.";
            tray.ShowBalloonTip(3000);
        }
        catch { /* globo no es crítico */ }
        return tray;
    }

    private static System.Drawing.Icon IconoApp()
    {
        // El .ico se embebe en el exe: extraemos el icono incrustado del propio proceso.
        // Si falla, caemos al de sistema para no bloquear el arranque por un recurso cosmetico.
        try
        {
            var exe = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
            if (exe != null)
            {
                var ico = System.Drawing.Icon.ExtractAssociatedIcon(exe);
                if (ico != null) return ico;
            }
        }
        catch { }
        return System.Drawing.SystemIcons.Application;
    }

    // Muestra la(s) dirección(es) http://IP:puerto del POS para configurarlas en
    // las terminales (Caja, Admin) y la de inventario (con ?movil=1) para abrirla en
    // un celular/tablet y escanear con su cámara.
    private static void MostrarDirecciones()
    {
        int port = Puerto();
        var terminal = new List<string>();
        var movil = new List<string>();
        try
        {
            foreach (var ip in System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName()))
            {
                if (ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                var s = ip.ToString();
                if (s.StartsWith("127.")) continue;
                var tag = s.StartsWith("100.") ? "  (Tailscale)" : "  (red local)";
                terminal.Add($"http://{s}:{port}{tag}");
                movil.Add($"http://{s}:{port}/?movil=1{tag}");
            }
        }
        catch { }
        string txt = terminal.Count == 0
            ? "No se detectaron direcciones de red."
            : "TERMINALES (Edge / caja):\n\n" + string.Join("\n", terminal)
              + "\n\nCELULAR / TABLET para inventario (escanea con la cámara):\n\n" + string.Join("\n", movil)
              + "\n\nEn el celular, conéctate a la misma red y abre la dirección de inventario.";
        MessageBox.Show(txt, "POS - Direcciones para terminales",
            MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
#endif
}
