using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace POS.Tests;

// Jobs 32 (CifrarConfig) y 33 (lanzador), con DPAPI de stubs/dpapi (build.sh).
public class CifradoTests(PosServidor pos) : IClassFixture<PosServidor>
{
    static readonly string[] Secretos =
        { "ConnectionStrings:Maria", "Pos:ApiToken", "Licencia:Token", "Licencia:Endpoint", "Actualizador:Password" };

    static string? Valor(JsonNode j, string ruta) { var p = ruta.Split(':'); return j[p[0]]?[p[1]]?.GetValue<string>(); }

    [Fact]
    public void CifrarConfig_cifra_respalda_y_es_idempotente()
    {
        var dir = Entorno.Temporal("cifrar");
        Entorno.CopiarCarpeta(Entorno.Salida("CifrarConfig"), dir);
        var exe = Path.Combine(dir, "CifrarConfig");
        var vacia = Entorno.Temporal("cifrar-vacia");
        var (cod, salida) = Entorno.Correr(exe, "", vacia, entrada: "\n");
        Assert.True(cod == 1 && salida.Contains("No encontre appsettings.json"), salida);
        Directory.Delete(vacia);

        var archivo = Path.Combine(dir, "appsettings.json");
        var plano = """{"ConnectionStrings":{"Maria":"Server=x;Password=p"},"Pos":{"ApiToken":"t","Puerto":5177},"Licencia":{"Token":"lt","Endpoint":"http://l"},"Actualizador":{"Password":"ap"}}""";
        File.WriteAllText(archivo, plano);
        (cod, salida) = Entorno.Correr(exe, "", dir, entrada: "\n");
        Assert.True(cod == 0 && salida.Contains("5 secreto(s) cifrado(s)"), salida);
        var j = JsonNode.Parse(File.ReadAllText(archivo))!;
        foreach (var s in Secretos) Assert.StartsWith("enc:v1:", Valor(j, s));
        Assert.Equal(5177, j["Pos"]!["Puerto"]!.GetValue<int>());
        Assert.Equal(plano, File.ReadAllText(archivo + ".plano.bak"));

        var cifrado = File.ReadAllText(archivo);
        (cod, salida) = Entorno.Correr(exe, "", dir, entrada: "\n");
        Assert.True(cod == 0 && salida.Contains("Nada que hacer"), salida);
        Assert.Equal(cifrado, File.ReadAllText(archivo));
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task Lanzador_descifra_y_arranca_POS()
    {
        var puerto = Entorno.PuertoLibre();
        var dir = Carpeta(puerto, pos.CadenaConexion);
        try
        {
            Assert.StartsWith("enc:v1:", Valor(JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "appsettings.json")))!, "ConnectionStrings:Maria"));
            Assert.Equal(0, Lanzar(dir));
            Assert.True((await Salud(puerto)).GetProperty("dbOk").GetBoolean());
        }
        finally { Entorno.Matar(dir); }

        File.Delete(Path.Combine(dir, "POS.exe"));
        Assert.Equal(1, Lanzar(dir));
        Assert.Contains("No encuentro POS.exe", File.ReadAllText(Path.Combine(dir, "cifrado.log")));
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task Dato_cifrado_con_otra_entropia_se_rechaza()
    {
        // dek_local lo cifra SecretBox con la entropia de POS; el lanzador usa la de CifrarConfig.
        await pos.Http.Post("/api/respaldo/inicializar");
        var ajeno = (byte[])(await pos.Sql("SELECT dek_local FROM seguridad WHERE id=1"))!;
        var puerto = Entorno.PuertoLibre();
        var dir = Carpeta(puerto, "enc:v1:" + Convert.ToBase64String(ajeno));
        try
        {
            Assert.Equal(0, Lanzar(dir));
            Assert.False((await Salud(puerto)).GetProperty("dbOk").GetBoolean());
            Assert.Contains("AVISO: no se pudo descifrar appsettings; arranco POS sin inyectar. CryptUnprotectData fallo",
                File.ReadAllText(Path.Combine(dir, "cifrado.log")));
        }
        finally { Entorno.Matar(dir); }
        Directory.Delete(dir, true);
    }

    // Una carpeta como la instalacion: POS (como POS.exe), CifrarConfig y el lanzador; CifrarConfig ya corrio.
    static string Carpeta(int puerto, string maria)
    {
        var dir = Entorno.Temporal("lanzador");
        foreach (var p in new[] { "POS.Api", "CifrarConfig", "Lanzador" }) Entorno.CopiarCarpeta(Entorno.Salida(p), dir);
        File.Copy(Path.Combine(dir, "POS"), Path.Combine(dir, "POS.exe"));
        var archivo = Path.Combine(dir, "appsettings.json");
        var j = JsonNode.Parse(File.ReadAllText(archivo))!;
        j["ConnectionStrings"]!["Maria"] = maria;
        j["Pos"]!["Bind"] = "127.0.0.1";
        j["Pos"]!["Puerto"] = puerto;
        File.WriteAllText(archivo, j.ToJsonString());
        var (cod, salida) = Entorno.Correr(Path.Combine(dir, "CifrarConfig"), "", dir, entrada: "\n");
        Assert.True(cod == 0, salida);
        return dir;
    }

    // El lanzador sale enseguida; POS queda corriendo con su salida a un archivo (no a nuestras tuberias).
    static int Lanzar(string dir) => Entorno.Correr("/bin/sh", "-c \"./Lanzador >lanzador.out 2>&1\"", dir).codigo;

    static async Task<JsonElement> Salud(int puerto)
    {
        using var h = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{puerto}") };
        for (var i = 0; ; i++)
        {
            try { return (await h.Get("/api/health")).json; }
            catch when (i < 150) { await Task.Delay(200); }
        }
    }
}
