using System.Net.Http.Json;
using Xunit;

namespace POS.Tests;

// Jobs 4 y 5: usuarios, inicio y cierre de sesion, permisos.
public class UsuariosTests(PosServidor pos) : IClassFixture<PosServidor>
{
    async Task<int> Alta(string usuario, string permisos)
    {
        var (c, j) = await pos.Http.Post("/api/usuarios", new { usuario, nombre = "Cajero " + usuario, password = "clave1", rol = "cajero", permisos, activo = true });
        Assert.Equal(200, c);
        return j.GetProperty("id").GetInt32();
    }

    Task<HttpResponseMessage> Login(string usuario, string password) =>
        pos.Anonimo.PostAsJsonAsync("/api/usuarios/login", new { usuario, password });

    [Fact]
    public async Task Login_picker_clave_mala_bloqueo_y_logout()
    {
        var (c, lista) = await pos.Anonimo.Get("/api/usuarios/login");
        Assert.Equal(200, c);
        Assert.Contains(lista.EnumerateArray(), u => u.GetProperty("usuario").GetString() == "admin");

        await Alta("bloq", "ventas");
        Assert.Equal(401, (int)(await Login("", "")).StatusCode);
        for (var i = 0; i < 5; i++) Assert.Equal(401, (int)(await Login("bloq", "mala")).StatusCode);
        Assert.Equal(429, (int)(await Login("bloq", "clave1")).StatusCode);

        await Alta("sale", "ventas");
        var s = await pos.Sesion("sale", "clave1");
        Assert.Equal(404, (await s.Get("/api/ventas/999999")).Item1);
        Assert.Equal(200, (await s.Post("/api/usuarios/logout")).Item1);
        Assert.Equal(401, (await s.Get("/api/ventas/999999")).Item1);
        // La inactividad (Pos:SesionIdleMinutos) va en minutos enteros: probarla costaria un minuto de espera.
    }

    [Fact]
    public async Task Alta_edicion_baja_y_permisos()
    {
        var h = pos.Http;
        var id = await Alta("ana", "ventas");
        Assert.Equal(409, (await h.Post("/api/usuarios", new { usuario = "ana", nombre = "Otra", password = "x", rol = "cajero", permisos = "" })).Item1);
        Assert.Equal(400, (await h.Post("/api/usuarios", new { usuario = "beto", nombre = "", password = "x", rol = "cajero", permisos = "" })).Item1);
        var (_, todos) = await h.Get("/api/usuarios");
        Assert.Contains(todos.EnumerateArray(), u => u.GetProperty("usuario").GetString() == "ana");

        var ana = await pos.Sesion("ana", "clave1");
        Assert.Equal(403, (await ana.Get("/api/usuarios")).Item1);
        Assert.Equal(401, (await pos.Anonimo.Get("/api/usuarios")).Item1);

        // Al editar se cierra su sesion; con el permiso nuevo ya entra a la lista.
        Assert.Equal(200, (await h.Put($"/api/usuarios/{id}", new { usuario = "ana", nombre = "Ana Paz", rol = "cajero", permisos = "ventas,usuarios", activo = true })).Item1);
        Assert.Equal(401, (await ana.Get("/api/usuarios")).Item1);
        ana = await pos.Sesion("ana", "clave1");
        var (c, lista) = await ana.Get("/api/usuarios");
        Assert.Equal(200, c);
        Assert.Contains(lista.EnumerateArray(), u => u.GetProperty("nombre").GetString() == "Ana Paz");

        // Baja = desactivar: ya no entra ni aparece en el selector del login.
        Assert.Equal(200, (await h.Delete($"/api/usuarios/{id}?usuarioId=1")).Item1);
        Assert.Equal(401, (await ana.Get("/api/usuarios")).Item1);
        Assert.Equal(401, (int)(await Login("ana", "clave1")).StatusCode);
        Assert.DoesNotContain((await pos.Anonimo.Get("/api/usuarios/login")).Item2.EnumerateArray(), u => u.GetProperty("usuario").GetString() == "ana");
        Assert.Equal(404, (await h.Delete("/api/usuarios/999999?usuarioId=1")).Item1);
        Assert.Equal(400, (await h.Delete("/api/usuarios/1?usuarioId=1")).Item1);
        // Tampoco al editarlo se deja el sistema sin un administrador activo.
        Assert.Equal(400, (await h.Put("/api/usuarios/1", new { usuario = "admin", nombre = "Administrador", rol = "admin", permisos = "", activo = false })).Item1);
    }
}
