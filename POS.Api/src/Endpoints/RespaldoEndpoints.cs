using System.Diagnostics;
using Microsoft.AspNetCore.Http.HttpResults;
using Dapper;
using MySqlConnector;
using POS.Api.Security;

namespace POS.Api.Endpoints;

/// <summary>
/// Respaldo cifrado ONLINE (sin apagar la app): el archivo .mbak lleva el volcado cifrado y la
/// DEK envuelta con la clave de recuperación, que es la que permite restaurarlo.
/// `mysqldump` corre con --single-transaction, sin apagar nada.
/// </summary>
public static class RespaldoEndpoints
{
    public static void MapRespaldo(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api/respaldo");

        // ¿Ya está inicializada la clave de respaldo en este equipo?
        g.MapGet("/estado", async (ClaveDatos cd) => Results.Ok(new { pendiente = !await cd.EstaInicializadaAsync() }));

        // Alta de sistema: crea la clave maestra. Regresa la clave de recuperación (solo se muestra aquí).
        g.MapPost("/inicializar", async (ClaveDatos cd) =>
        {
            var recovery = await cd.AsegurarAsync();
            // ok is false when AsegurarAsync returns null, and no recovery key is shown in that
            // case.
            return Results.Ok(new { ok = recovery != null, recovery });
        });

        // Genera una nueva clave de recuperación y la regresa.
        g.MapPost("/regenerar-clave", async (ClaveDatos cd) =>
            Results.Ok(new { recovery = await cd.RegenerarClaveAsync() }));

        // Crear el archivo de respaldo cifrado (se descarga como .mbak).
        g.MapPost("/crear", async (ClaveDatos cd, IConfiguration cfg, string? cliente) =>
        {
            await cd.AsegurarAsync();
            // The data key goes inside the package. A later restore recovers it with the recovery
            // key and installs it again.
            var dek = await cd.DekAsync();                       // la misma llave del volcado que se empaqueta
            var cab = await cd.CabeceraAsync(cliente);

            var cs = cfg.GetConnectionString("Maria") ?? "";
            // A fresh GUID keeps concurrent backups from writing to the same temp file.
            var tmp = Path.Combine(Path.GetTempPath(), $"marchante-dump-{Guid.NewGuid():N}.sql");
            try
            {
                await Dump(cs, tmp, cfg);
                var sql = await File.ReadAllBytesAsync(tmp);
                var paquete = RespaldoCrypto.Empaquetar(sql, dek, cab);
                var sugerido = $"marchante-{DateTime.Now:yyyyMMdd-HHmm}.mbak";
                return Results.File(paquete, "application/octet-stream", sugerido);
            }
            catch (Exception ex)
            {
                return Results.Problem("No se pudo crear el respaldo: " + ex.Message);
            }
            finally
            {
                // Failing to delete the temp file is ignored, so it cannot replace the response
                // that was already chosen.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        });

        // Restaurar: solo si la clave de recuperación corresponde al archivo.
        g.MapPost("/restaurar", async (HttpRequest req, ClaveDatos cd, IConfiguration cfg) =>
        {
            if (!req.HasFormContentType)
                return Results.BadRequest(new { error = "Envía el archivo .mbak y la clave." });

            var form = await req.ReadFormAsync();
            var archivo = form.Files["archivo"];
            var clave = form["clave"].ToString();
            if (archivo == null) return Results.BadRequest(new { error = "Falta el archivo .mbak." });
            if (string.IsNullOrWhiteSpace(clave)) return Results.BadRequest(new { error = "Falta la clave de recuperación." });

            byte[] bytes;
            // The whole upload is held in memory before parsing.
            using (var ms = new MemoryStream()) { await archivo.CopyToAsync(ms); bytes = ms.ToArray(); }

            RespaldoCrypto.Cabecera cab;
            byte[] salt, nonce, dato;
            // Errors from unpacking go straight back as 400 with their own message.
            try { (cab, salt, nonce, dato) = RespaldoCrypto.Desempaquetar(bytes); }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }

            // ¿La clave corresponde a ESTE archivo? (huella del verificador; error genérico)
            if (!RespaldoCrypto.ClaveRecuperacionValida(clave, cab.recoverySalt, cab.recoveryVerifier))
                return Results.BadRequest(new { error = "La clave de recuperación no es correcta." });

            byte[] dek; byte[] sql;
            try
            {
                dek = RespaldoCrypto.AbrirRecuperacion(cab.dekRecovery, clave, cab.recoverySalt, cab.recoveryNonce);
                sql = RespaldoCrypto.DescifrarPayload(salt, nonce, dato, dek);
            }
            catch { return Results.BadRequest(new { error = "No se pudo descifrar el respaldo (clave o archivo inválido)." }); }

            var cs = cfg.GetConnectionString("Maria") ?? "";

            // 1) Respaldo automático de seguridad de los datos actuales antes de sobrescribirlos;
            //    si falla, se cancela y no se toca nada.
            string respaldoPrevio;
            // The safety dump must succeed first. If it fails we return before the database is
            // touched.
            try { respaldoPrevio = await DumpSeguridad(cs, cfg); }
            catch (Exception ex)
            {
                return Results.Problem("No se pudo crear el respaldo de seguridad previo; se canceló la restauración para no arriesgar los datos. " + ex.Message);
            }

            // 2) Reemplaza la base
            var tmp = Path.Combine(Path.GetTempPath(), $"marchante-restore-{Guid.NewGuid():N}.sql");
            try
            {
                await File.WriteAllBytesAsync(tmp, sql);
                await Importar(cs, tmp, cfg);
                // The restored key is installed only after the import succeeds. A failed import
                // leaves the current key as it was.
                await cd.FijarDekRestauradaAsync(dek, cab);
                return Results.Ok(new { ok = true, cliente = cab.cliente, creado = cab.creado, respaldoPrevio });
            }
            catch (Exception ex)
            {
                // El respaldo de seguridad ya quedó en disco: si esto falla, el dueño lo recupera manual.
                return Results.Problem("No se pudo restaurar: " + ex.Message);
            }
            finally
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        });

        // Recuperar: abre el .mrec, restaura la base y genera una clave nueva.
        g.MapPost("/recuperar", async (HttpRequest req, ClaveDatos cd, IConfiguration cfg) =>
        {
            if (!req.HasFormContentType)
                return Results.BadRequest(new { error = "Envía el archivo .mrec." });
            var form = await req.ReadFormAsync();
            var archivo = form.Files["archivo"];
            if (archivo == null) return Results.BadRequest(new { error = "Falta el archivo .mrec." });

            byte[] bytes;
            using (var ms = new MemoryStream()) { await archivo.CopyToAsync(ms); bytes = ms.ToArray(); }

            byte[] sql;
            try { sql = cd.AbrirMrec(bytes); }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }

            var cs = cfg.GetConnectionString("Maria") ?? "";

            // Respaldo de seguridad ANTES de sobrescribir, igual que en "Restaurar". Sin él cancelamos.
            string respaldoPrevio;
            try { respaldoPrevio = await DumpSeguridad(cs, cfg); }
            catch (Exception ex)
            {
                return Results.Problem("No se pudo crear el respaldo de seguridad previo; se canceló la recuperación para no arriesgar los datos. " + ex.Message);
            }

            var tmp = Path.Combine(Path.GetTempPath(), $"marchante-mrec-{Guid.NewGuid():N}.sql");
            try
            {
                await File.WriteAllBytesAsync(tmp, sql);
                await Importar(cs, tmp, cfg);
                // The new key is issued only after the import succeeds, and is returned once in
                // this response.
                var clave = await cd.ForzarNuevaAsync();
                return Results.Ok(new { ok = true, claveNueva = clave, respaldoPrevio });
            }
            catch (Exception ex)
            {
                // El respaldo de seguridad ya quedó en disco: si esto falla, el dueño lo recupera manual.
                return Results.Problem("No se pudo recuperar: " + ex.Message);
            }
            finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
        });
    }

    /// <summary>Genera un respaldo SQL (texto plano) en carpeta fija, antes de restaurar o recuperar.</summary>
    private static async Task<string> DumpSeguridad(string cs, IConfiguration cfg)
    {
        var carpeta = Path.Combine(AppContext.BaseDirectory, "respaldos-seguridad");
        Directory.CreateDirectory(carpeta);
        // The name carries the time down to the second, in local time. The file is kept; the
        // caller gets its path as respaldoPrevio.
        var ruta = Path.Combine(carpeta, $"antes-de-restaurar-{DateTime.Now:yyyyMMdd-HHmmss}.sql");
        await Dump(cs, ruta, cfg);
        return ruta;
    }

    /// <summary>Corre `mariadb-dump` con la conexión actual y deja un .sql en <paramref name="salida"/>.</summary>
    private static async Task Dump(string cs, string salida, IConfiguration cfg)
    {
        var b = new MySqlConnectionStringBuilder(cs);
        var args = new[]
        {
            $"--host={b.Server}", $"--port={b.Port}", $"--user={b.UserID}",
            "--single-transaction", "--routines", "--events", "--add-drop-table", $"--result-file={salida}", b.Database
        };
        await Correr(Bin(cfg, "mariadb-dump", "mysqldump"), args, b.Password);
    }

    /// <summary>Aplica un .sql con el cliente `mariadb` contra la base actual.</summary>
    private static async Task Importar(string cs, string entrada, IConfiguration cfg)
    {
        var b = new MySqlConnectionStringBuilder(cs);
        var args = new[] { $"--host={b.Server}", $"--port={b.Port}", $"--user={b.UserID}", b.Database };
        await Correr(Bin(cfg, "mariadb", "mysql"), args, b.Password, stdinFile: entrada);
    }

    /// <summary>
    /// Busca el binario en Respaldo:BinDir (primero el preferido, luego el alterno).
    /// Si no está ahí, cae al nombre en el PATH.
    /// Así no depende de que mysqldump/mysql queden registrados en el PATH del servicio de Windows.
    /// </summary>
    private static string Bin(IConfiguration cfg, string preferido, string alterno)
    {
        var dir = cfg.GetValue<string>("Respaldo:BinDir");
        if (!string.IsNullOrWhiteSpace(dir))
        {
            foreach (var nombre in new[] { preferido, alterno })
            {
                var ruta = Path.Combine(dir, nombre + (OperatingSystem.IsWindows() ? ".exe" : ""));
                if (File.Exists(ruta)) return ruta;
            }
        }
        // If BinDir is empty or holds neither file, only the preferred name is tried, through
        // PATH. The alternate name is never used here.
        return preferido; // fallback: en el PATH del sistema
    }

    /// <summary>Corre el binario con la clave en $MYSQL_PWD (no sale en la línea de comandos).</summary>
    private static async Task Correr(string exe, IEnumerable<string> args, string pwd, string? stdinFile = null)
    {
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true,
            RedirectStandardInput = stdinFile != null
        };
        // ArgumentList passes each item as one argument. A path or name with spaces stays whole,
        // with no quoting by hand.
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        // The password travels in the child's environment, so it never shows up in the argument
        // list. With no password the variable is not set at all.
        if (!string.IsNullOrEmpty(pwd)) psi.Environment["MYSQL_PWD"] = pwd;

        using var p = Process.Start(psi) ?? throw new InvalidOperationException("No se pudo ejecutar " + exe + ".");
        // Start reading stderr before feeding stdin. If the child fills the stderr pipe while we
        // are still writing its input, both sides would block. Stdout is not redirected, so it
        // cannot fill up.
        var errTask = p.StandardError.ReadToEndAsync();
        if (stdinFile != null)
        {
            using (var fs = File.OpenRead(stdinFile)) await fs.CopyToAsync(p.StandardInput.BaseStream);
            // Closing stdin sends end-of-file. Without it the client keeps waiting for more SQL
            // and never exits.
            p.StandardInput.Close();
        }
        var err = await errTask;
        await p.WaitForExitAsync();
        // Only the exit code decides failure. The captured stderr text goes into the exception
        // message, which the endpoints hand back to the caller.
        if (p.ExitCode != 0)
            throw new InvalidOperationException($"{Path.GetFileName(exe)} salió con código {p.ExitCode}. {err}".Trim());
    }
}
