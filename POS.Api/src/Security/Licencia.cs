using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace POS.Api.Security;

/// <summary>
/// Licencia offline con firma RSA. La clave pública está embebida y la privada no está en este
/// programa: sin la privada solo se puede verificar una licencia, no emitirla.
/// </summary>
public static class Licencia
{
    // Clave pública (par de la privada que guarda el proveedor). RSA-2048, SHA256-PKCS1.
    private const string PUBLIC_KEY_PEM = "-----BEGIN PUBLIC KEY-----\n" +
        "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAvFDg40cLwXklQyWrTlNY\n" +
        "p0zVFqG4/uKX8PXyspJ7+3X5M7X4TeFjTYsG5fH50W1Cu/XoAGAC8dfhbhZYEn8m\n" +
        "UDy/SZMFOgTeM377C1Y++j3udITgom4SrBSKjG9XVtCFLq4+KqFai7miKXTwMbJw\n" +
        "kGFqNy/byYfei/XfgmGG+Jc9tgA3qz7jT1p4nLTWpDJBBTjnUU0KiEU7DwihmMjK\n" +
        "YoLrmOV6CqD3t1PutiOxwaSdWaGmE7RTY/w6Tw8ZfhlYiysi8kPgsOcjKSqsj1oI\n" +
        "G584crvkBuxkOn3yA9ja6sAGXJzQdQ4P0Hms32FXrORdWkpI7TsXYDlAwK7q6owM\n" +
        "lQIDAQAB\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>Cuerpo canónico que se firmó (sin firma y con separador fijo).</summary>
    public static string Payload(Datos d)
       => $"{d.Cliente}|{d.Usuario ?? ""}|{d.Tipo}|{d.Huella}|{d.Vence ?? ""}|{d.Emitido}";

    /// <summary>Parsea el JSON del archivo de licencia. null si no es válido.</summary>
    public static Datos? Parsear(string contenido)
    {
        // Malformed JSON or the literal null both come back as null. Callers treat that as an
        // invalid file.
        try { return System.Text.Json.JsonSerializer.Deserialize<Datos>(contenido); }
        catch { return null; }
    }

    /// <summary>Verifica firma + huella + vigencia. No tiene efectos secundarios.</summary>
    public static Resultado Verificar(string contenido, string huellaActual)
    {
        var lic = Parsear(contenido);
        // A missing or blank signature is rejected before any cryptographic work.
        if (lic == null || string.IsNullOrWhiteSpace(lic.Firma))
            return new Resultado(false, "El archivo de licencia no es válido.", null, null, null, false);

        // 1) Firma: la emite solo el proveedor (nadie puede fabricarla sin la privada).
        bool firmaOk;
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(PUBLIC_KEY_PEM);
            // The issuer must sign these exact bytes. Any change to field order, the separator or
            // the mapping of null to empty breaks every licence already issued. A null Usuario and
            // an empty one sign the same.
            var datos = Encoding.UTF8.GetBytes(Payload(lic));
            // Invalid Base64 throws here. The catch below turns that into a failed signature
            // rather than an exception.
            var firma = Convert.FromBase64String(lic.Firma);
            firmaOk = rsa.VerifyData(datos, firma, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch { firmaOk = false; }

        // Cliente and Tipo in this result come from content whose signature failed, so they are
        // shown only as reported, not as verified.
        if (!firmaOk)
            return new Resultado(false, "La firma de la licencia no es válida (no fue emitida por el proveedor).",
                                 lic.Cliente, lic.Tipo, null, false);

        // 2) Huella: license-locking al PC.
        if (!string.Equals(lic.Huella, huellaActual, StringComparison.OrdinalIgnoreCase))
            return new Resultado(false, "La licencia es para otro equipo. Hay que generar una nueva con la huella de este servidor.",
                                 lic.Cliente, lic.Tipo, null, false);

        // 3) Vigencia (perpetua no vence).
        bool perpetua = string.Equals(lic.Tipo, "perpetua", StringComparison.OrdinalIgnoreCase);
        DateTime? vence = null;
        if (!perpetua)
        {
            // Vence is read only for non-perpetual licences. For a perpetual one it is still part
            // of the signed payload but is never checked.
            if (!DateTime.TryParse(lic.Vence, out var v))
                return new Resultado(false, "La licencia demo no tiene fecha de vencimiento válida.",
                                     lic.Cliente, lic.Tipo, null, false);
            vence = v.Date;
            // Only whole days are compared, in UTC, so a licence stays valid for all of its expiry
            // day and fails from the next day on.
            if (DateTime.UtcNow.Date > vence)
                return new Resultado(false, $"La licencia venció el {vence:yyyy-MM-dd}.",
                                     lic.Cliente, lic.Tipo, vence, false);
        }

        return new Resultado(true,
            perpetua ? "Licencia perpetua activa." : $"Licencia activa hasta {vence:yyyy-MM-dd}.",
            lic.Cliente, lic.Tipo, vence, perpetua);
    }

    public sealed class Datos
    {
        [JsonPropertyName("usuario")]  public string? Usuario { get; set; }
        [JsonPropertyName("vence")]    public string? Vence { get; set; }
        [JsonPropertyName("cliente")]  public string Cliente { get; set; } = "";
        [JsonPropertyName("tipo")]     public string Tipo { get; set; } = "";
        [JsonPropertyName("huella")]   public string Huella { get; set; } = "";
        [JsonPropertyName("emitido")]  public string Emitido { get; set; } = "";
        [JsonPropertyName("firma")]    public string Firma { get; set; } = "";
    }

    /// <summary>
    /// Vence is null for perpetual licences and for any failure before the expiry check.
    /// </summary>
    public sealed record Resultado(bool Valida, string Motivo, string? Cliente, string? Tipo, DateTime? Vence, bool Perpetua);
}
