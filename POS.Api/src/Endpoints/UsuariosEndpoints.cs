/*
 * Maps the user administration and session endpoints under /api/usuarios, which read and write the
 * usuarios table through Dapper. The create, edit and delete handlers first look up the caller's
 * role from the X-POS-Token header through TokenStore and the database, and a supervisor is then
 * held to cajero targets and a fixed permission list. Login checks LoginThrottle before touching
 * the database, verifies the BCrypt hash, and stores a new random token in TokenStore together
 * with the user's id, role and permissions. Edits, deletes and logout remove tokens, deleting only
 * sets activo to 0, and edits and deletes refuse to leave no active admin.
 */
using Dapper;
using POS.Api.Data;
using POS.Api.Services;

namespace POS.Api.Endpoints;

public static class UsuariosEndpoints
{
    // Permisos que un supervisor puede entregar (ventas y fonda siempre).
    private static readonly string[] PermisosSupervisorPuedeDar =
        ["ventas", "ventas_pausar", "fonda", "inventario", "inventario_editar",
         "inventario_entradas", "inventario_bajas", "inventario_importar",
         "inventario_eliminar"];

    // Rol del usuario que hace la petición (null si no está logueado).
    private static async Task<string?> RolLlamanteAsync(Db db, TokenStore store, HttpContext http)
    {
        var t = http.Request.Headers["X-POS-Token"].FirstOrDefault();
        // A token that fails Validar and one that gives null info both yield null, so callers
        // cannot tell a missing token from an unknown one.
        if (!store.Validar(t, out var info) || info == null) return null;
        using var c = await db.OpenAsync();
        // The role is read from the table rather than from the stored token info, so a role
        // changed after login takes effect at once; an id with no row also yields null.
        return await c.ExecuteScalarAsync<string?>("SELECT rol FROM usuarios WHERE id=@id", new { id = info.UserId });
    }

    // Un supervisor solo crea/edita usuarios tipo cajero y limita permisos.
    private static void AplicarLimiteSupervisor(string? rolLlamante, UsuarioReq r)
    {
        // Only a null role or "admin" keeps the request as sent; every other role, "supervisor"
        // included, has Rol forced to cajero.
        if (rolLlamante is null or "admin") return;
        r.Rol = "cajero";
        // Example: " ventas, admin_x,,fonda " splits into ventas, admin_x and fonda after trimming
        // and dropping empties, and the filter keeps "ventas,fonda"; Contains matches
        // case-sensitively.
        var pedidos = (r.Permisos ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        r.Permisos = string.Join(",", pedidos.Where(p => PermisosSupervisorPuedeDar.Contains(p)));
    }

    public static void MapUsuarios(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api/usuarios");

        // Lists active users only and leaves out permisos and password_hash.
        g.MapGet("/login", async (Db db) =>
        {
            using var c = await db.OpenAsync();
            return Results.Ok(await c.QueryAsync("SELECT id, usuario, nombre, rol FROM usuarios WHERE activo=1 ORDER BY nombre"));
        });

        g.MapGet("/", async (Db db) =>
        {
            using var c = await db.OpenAsync();
            return Results.Ok(await c.QueryAsync("SELECT id, usuario, nombre, rol, permisos, activo FROM usuarios ORDER BY nombre"));
        });

        g.MapPost("/", async (Db db, TokenStore store, HttpContext http, UsuarioReq r) =>
        {
            // The limit runs before validation, so the role check below sees the rewritten cajero
            // role.
            AplicarLimiteSupervisor(await RolLlamanteAsync(db, store, http), r);
            if (string.IsNullOrWhiteSpace(r.Usuario)) return Results.BadRequest(new { error = "El usuario es obligatorio." });
            if (string.IsNullOrWhiteSpace(r.Nombre)) return Results.BadRequest(new { error = "El nombre es obligatorio." });
            if (string.IsNullOrWhiteSpace(r.Password)) return Results.BadRequest(new { error = "La contraseña es obligatoria." });
            // The match is exact, so "Admin" or an empty role is rejected.
            if (r.Rol is not ("admin" or "cajero" or "supervisor")) return Results.BadRequest(new { error = "Rol inválido: " + r.Rol });
            using var c = await db.OpenAsync();
            // Dapper binds @Usuario from the request object's Usuario property.
            var existe = await c.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM usuarios WHERE usuario=@Usuario", r);
            if (existe > 0) return Results.Conflict(new { error = "Ese usuario ya existe." });
            var hash = BCrypt.Net.BCrypt.HashPassword(r.Password);
            // The INSERT and LAST_INSERT_ID run in one command on the same connection, which
            // returns the new row's id.
            var id = await c.ExecuteScalarAsync<long>(@"INSERT INTO usuarios (usuario, nombre, password_hash, rol, permisos, activo)
                  VALUES (@Usuario,@Nombre,@hash,@Rol,@Permisos,@Activo);
                  SELECT LAST_INSERT_ID();",
                new { r.Usuario, r.Nombre, hash, r.Rol, r.Permisos, r.Activo });
            return Results.Ok(new { id });
        });

        g.MapPut("/{id:int}", async (Db db, TokenStore store, HttpContext http, int id, UsuarioReq r) =>
        {
            var rolLlamante = await RolLlamanteAsync(db, store, http);
            using var c = await db.OpenAsync();
            // Supervisor: solo puede tocar usuarios cajero; no crea ni sube roles.
            if (rolLlamante is not (null or "admin"))
            {
                // An id with no row gives null and passes this check; the UPDATE below then
                // changes nothing.
                var objetivo = await c.ExecuteScalarAsync<string?>("SELECT rol FROM usuarios WHERE id=@id", new { id });
                if (objetivo is not (null or "cajero"))
                    return Results.BadRequest(new { error = "Solo un administrador puede editar supervisores o administradores." });
                AplicarLimiteSupervisor(rolLlamante, r);
            }
            // Como al eliminar: el último administrador activo no pierde el rol ni se desactiva.
            if (r.Rol != "admin" || !r.Activo)
            {
                // Runs only when the edit would leave this user as a non-admin or inactive.
                // Example: users 1 and 2 are active admins. Demoting 2 gives esAdmin 1 and otros
                // 1, so it is allowed. Then deactivating 1 gives esAdmin 1 and otros 0, so it is
                // rejected.
                var esAdmin = await c.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM usuarios WHERE id=@id AND rol='admin' AND activo=1", new { id });
                var otros = await c.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM usuarios WHERE id<>@id AND rol='admin' AND activo=1", new { id });
                if (esAdmin > 0 && otros == 0) return Results.BadRequest(new { error = "No puedes quitar ni desactivar el último administrador." });
            }
            // A blank password keeps the stored hash; a new hash is written before the main
            // UPDATE.
            if (!string.IsNullOrWhiteSpace(r.Password))
            {
                var hash = BCrypt.Net.BCrypt.HashPassword(r.Password);
                await c.ExecuteAsync("UPDATE usuarios SET password_hash=@hash WHERE id=@id", new { hash, id });
            }
            // The login name (usuario) is never changed by an edit.
            await c.ExecuteAsync(@"UPDATE usuarios SET nombre=@Nombre, rol=@Rol, permisos=@Permisos, activo=@Activo
                  WHERE id=@id", new { r.Nombre, r.Rol, r.Permisos, r.Activo, id });
            store.EliminarDeUsuario(id); // forzar re-login con nuevos permisos
            return Results.Ok();
        });

        // Eliminar = desactivar (conserva el historial de lo que hizo). No se
        // puede eliminar uno mismo ni el último administrador activo.
        g.MapDelete("/{id:int}", async (Db db, TokenStore store, HttpContext http, int id, int? usuarioId) =>
        {
            using var c = await db.OpenAsync();
            // Inactive rows are found too, so deleting an already inactive user succeeds again and
            // writes another log entry.
            var target = await c.QueryFirstOrDefaultAsync("SELECT usuario, nombre, rol FROM usuarios WHERE id=@id", new { id });
            if (target == null) return Results.NotFound(new { error = "Usuario no encontrado." });
            // usuarioId is not in the route, so minimal API binding takes it from the query
            // string.
            if (usuarioId.HasValue && usuarioId.Value == id)
                return Results.BadRequest(new { error = "No puedes eliminarte a ti mismo." });
            var targetRol = (string)target.rol;
            // Supervisor: solo puede eliminar usuarios cajero.
            var rolLlamante = await RolLlamanteAsync(db, store, http);
            if (rolLlamante is not (null or "admin") && targetRol != "cajero")
                return Results.BadRequest(new { error = "Solo un administrador puede eliminar supervisores o administradores." });
            if (targetRol == "admin")
            {
                // The count includes the target when it is active, so 1 means the target is the
                // only active admin.
                var admins = await c.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM usuarios WHERE rol='admin' AND activo=1");
                if (admins <= 1) return Results.BadRequest(new { error = "No puedes eliminar el último administrador." });
            }
            // Deactivates the user, drops their tokens, then writes the log on the same connection
            // with detail such as "Nombre (@usuario, cajero)".
            await c.ExecuteAsync("UPDATE usuarios SET activo=0 WHERE id=@id", new { id });
            store.EliminarDeUsuario(id);
            await Bitacora.RegistrarAsync(c, usuarioId, "Eliminó usuario",
                $"{target.nombre} (@{target.usuario}, {targetRol})");
            return Results.Ok(new { ok = true });
        });

        g.MapPost("/login", async (Db db, TokenStore store, LoginThrottle throttle, LoginReq r) =>
        {
            // The throttle key is the trimmed name, while the query below uses r.Usuario
            // untrimmed.
            var clave = (r.Usuario ?? "").Trim();
            // A blocked key gets 429 and the wait in seconds without any database lookup.
            var (permitido, espera) = throttle.Permitido(clave);
            if (!permitido)
                return Results.Json(new { error = $"Demasiados intentos fallidos. Espera {espera} segundos." }, statusCode: 429);
            using var c = await db.OpenAsync();
            var u = await c.QueryFirstOrDefaultAsync("SELECT id, usuario, nombre, rol, permisos, password_hash FROM usuarios WHERE usuario=@Usuario AND activo=1", new { r.Usuario });
            if (u == null)
            {
                // An unknown or inactive user and a wrong password both count as failures and both
                // return the same 401.
                throttle.Fallo(clave);
                Logs.Warn("login fallido (usuario inexistente/inactivo): " + clave);
                return Results.Unauthorized();
            }
            bool ok;
            // An exception from Verify, for example on a malformed stored hash, is treated as a
            // wrong password.
            try { ok = BCrypt.Net.BCrypt.Verify(r.Password, (string)u.password_hash); }
            catch { ok = false; }
            if (!ok)
            {
                throttle.Fallo(clave);
                Logs.Warn("login fallido (clave): " + clave);
                return Results.Unauthorized();
            }
            throttle.Exito(clave);
            // 32 bytes from the cryptographic generator encode to a 44-character Base64 token.
            var token = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
            // The session keeps the role and permissions as they were at login, which is why edits
            // and deletes remove a user's tokens.
            store.Guardar(token, (int)u.id, (string)u.usuario, (string)u.rol, (string)u.permisos);
            return Results.Ok(new { Id = (int)u.id, Usuario = (string)u.usuario, Nombre = (string)u.nombre, Rol = (string)u.rol, Permisos = (string)u.permisos, Token = token });
        });

        // Invalida el token de la sesión (la caja llama esto al salir).
        g.MapPost("/logout", async (TokenStore store, HttpContext http) =>
        {
            var token = http.Request.Headers["X-POS-Token"].FirstOrDefault();
            // A request with no token still gets 200 with ok true.
            if (!string.IsNullOrEmpty(token)) store.Eliminar(token);
            // Gives the async lambda an await; there is no real asynchronous work.
            await Task.CompletedTask;
            return Results.Ok(new { ok = true });
        });
    }

    /// <summary>
    /// If a body leaves Rol, Permisos or Activo out, it gets cajero, "ventas" and active, and PUT
    /// writes those values over the stored ones.
    /// </summary>
    public class UsuarioReq
    {
        public string Usuario { get; set; } = "";
        public string Nombre { get; set; } = "";
        public string? Password { get; set; }
        public string Rol { get; set; } = "cajero";
        public string Permisos { get; set; } = "ventas";
        public bool Activo { get; set; } = true;
    }

    public class LoginReq
    {
        public string Usuario { get; set; } = "";
        public string Password { get; set; } = "";
    }
}
