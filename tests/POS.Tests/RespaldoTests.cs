using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

namespace POS.Tests;

// Job 22: clave de respaldo (recuperacion), respaldo cifrado .mbak, restaurarlo, clave nueva,
// y la recuperacion de emergencia rechaza un .mrec que no firmo el fabricante.
public class RespaldoTests(PosServidor pos) : IClassFixture<PosServidor>
{
    static MultipartFormDataContent Forma(byte[] archivo, string nombre, string? clave = null)
    {
        var f = new MultipartFormDataContent();
        var a = new ByteArrayContent(archivo);
        a.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        f.Add(a, "archivo", nombre);
        if (clave != null) f.Add(new StringContent(clave), "clave");
        return f;
    }

    [Fact]
    public async Task Inicializar_crear_restaurar_y_regenerar()
    {
        Assert.True((await pos.Http.Get("/api/respaldo/estado")).json.GetProperty("pendiente").GetBoolean());
        var (_, ini) = await pos.Http.Post("/api/respaldo/inicializar");
        var clave = ini.GetProperty("recovery").GetString()!;
        Assert.False((await pos.Http.Get("/api/respaldo/estado")).json.GetProperty("pendiente").GetBoolean());

        await pos.Sql("INSERT INTO negocio (id, nombre) VALUES (1, 'Antes') ON DUPLICATE KEY UPDATE nombre='Antes'");
        var r = await pos.Http.PostAsync("/api/respaldo/crear?cliente=prueba", null);
        Assert.True(r.IsSuccessStatusCode, await r.Content.ReadAsStringAsync());
        var mbak = await r.Content.ReadAsByteArrayAsync();
        await pos.Sql("UPDATE negocio SET nombre='Despues' WHERE id=1");

        var mal = await pos.Http.PostAsync("/api/respaldo/restaurar", Forma(mbak, "r.mbak", "NO-ES-LA-CLAVE"));
        Assert.Equal(400, (int)mal.StatusCode);
        var ok = await pos.Http.PostAsync("/api/respaldo/restaurar", Forma(mbak, "r.mbak", clave));
        Assert.True(ok.IsSuccessStatusCode, await ok.Content.ReadAsStringAsync());
        Assert.Equal("Antes", await pos.Sql("SELECT nombre FROM negocio WHERE id=1"));

        var (_, nueva) = await pos.Http.Post("/api/respaldo/regenerar-clave");
        Assert.NotEqual(clave, nueva.GetProperty("recovery").GetString());

        var huella = (await pos.Http.Get("/api/licencia/huella")).json.GetProperty("huella").GetString()!;
        var rec = await pos.Http.PostAsync("/api/respaldo/recuperar", Forma(Mrec("UPDATE negocio SET nombre='Mrec' WHERE id=1;", huella), "x.mrec"));
        Assert.Equal(400, (int)rec.StatusCode);
        Assert.Contains("firma", await rec.Content.ReadAsStringAsync());
        Assert.Equal("Antes", await pos.Sql("SELECT nombre FROM negocio WHERE id=1"));
    }

    /// <summary>Un .mrec como el que lee RespaldoCrypto (MREC1, largo, datos, firma), para esta huella,
    /// firmado con una clave RSA de la prueba y no con la del fabricante.</summary>
    static byte[] Mrec(string sql, string huella)
    {
        var dek = RandomNumberGenerator.GetBytes(32);
        var (salt, n1, n2, t1, t2, ct1, ct2) = (RandomNumberGenerator.GetBytes(16), RandomNumberGenerator.GetBytes(12),
            RandomNumberGenerator.GetBytes(12), new byte[16], new byte[16], new byte[sql.Length], new byte[32]);
        using (var aes = new AesGcm(dek, 16)) aes.Encrypt(n1, Encoding.UTF8.GetBytes(sql), ct1, t1);
        var llave = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(huella), salt, 210_000, HashAlgorithmName.SHA256, 32);
        using (var aes = new AesGcm(llave, 16)) aes.Encrypt(n2, dek, ct2, t2);
        var cab = JsonSerializer.SerializeToUtf8Bytes(new { creado = DateTime.UtcNow.ToString("o"), cliente = "prueba", huellaDestino = huella });
        byte[] datos = [.. BitConverter.GetBytes(cab.Length), .. cab, .. salt, .. n2, .. t2, .. ct2, .. n1, .. t1, .. ct1];
        using var rsa = RSA.Create(2048);
        return [.. Encoding.ASCII.GetBytes("MREC1"), .. BitConverter.GetBytes(datos.Length), .. datos,
            .. rsa.SignData(datos, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)];
    }
}
