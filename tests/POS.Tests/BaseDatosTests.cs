using System.Text.RegularExpressions;
using Xunit;

namespace POS.Tests;

// Jobs 2 y 3: POS --setup-db crea todas las tablas de schema.sql con el admin inicial,
// y POS --migrate aplica upgrade.sql (0 si pudo, 13 si no conecta).
public class BaseDatosTests(PosServidor pos) : IClassFixture<PosServidor>
{
    [Fact]
    public async Task SetupDb_crea_las_tablas_y_el_admin_entra()
    {
        // El fixture ya corrio --setup-db; correrlo otra vez sobre la misma base no rompe nada.
        var tablas = Regex.Matches(File.ReadAllText(Path.Combine(pos.Carpeta, "database", "schema.sql")),
            @"^CREATE TABLE", RegexOptions.Multiline).Count;
        var (cod, salida) = Entorno.Correr(pos.Exe, $"--setup-db --root-pass={Entorno.RootPass}", env: pos.Entorno_());
        Assert.Equal(0, cod);
        Assert.Contains($"Base '{pos.Base}' lista. Tablas: {tablas}.", salida);
        Assert.Contains("admin / admin123", salida);
        Assert.Equal(1L, Convert.ToInt64(await pos.Sql("SELECT COUNT(*) FROM usuarios WHERE usuario='admin'")));

        var (c, j) = await pos.Anonimo.Post("/api/usuarios/login", new { usuario = "admin", password = "admin123" });
        Assert.Equal(200, c);
        Assert.False(string.IsNullOrEmpty(j.GetProperty("token").GetString()));
        Assert.Equal("admin", j.GetProperty("rol").GetString());
        // La caja semilla permite abrir turno en una instalacion nueva.
        Assert.Contains((await pos.Anonimo.Get("/api/cajas")).json.EnumerateArray(),
            x => x.GetProperty("nombre").GetString() == "Caja 1");
    }

    [Fact]
    public async Task Migrate_se_repite_repone_columnas_y_falla_sin_conexion()
    {
        // Instalacion vieja: sin la columna que agrego una migracion.
        await pos.Sql("ALTER TABLE productos DROP COLUMN controla_stock");
        Assert.Equal(0, Entorno.Correr(pos.Exe, "--migrate", env: pos.Entorno_()).codigo);
        Assert.Equal(0, Entorno.Correr(pos.Exe, "--migrate", env: pos.Entorno_()).codigo);
        Assert.Equal(1L, Convert.ToInt64(await pos.Sql(
            "SELECT COUNT(*) FROM information_schema.columns WHERE table_schema=DATABASE() AND table_name='productos' AND column_name='controla_stock'")));

        var env = pos.Entorno_();
        env["ConnectionStrings__Maria"] = $"Server=127.0.0.1;Port=1;Database={pos.Base};User ID=pos_app;Password=x;";
        Assert.Equal(13, Entorno.Correr(pos.Exe, "--migrate", env: env).codigo);
    }
}
