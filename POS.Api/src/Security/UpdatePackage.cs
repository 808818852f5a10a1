using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace POS.Api.Security;

/// <summary>
///     Paquete de actualización .mup: ZIP firmado con RSA-SHA256 y cifrado con AES-256-GCM.
///
///     Formato:  magic(4)'MUP1' | u32 lenBloque | bloque | firma
///     bloque:   u32 lenCabecera | cabeceraJSON | salt(16) | nonce(12) | tag(16) | datosCifrados
///     La firma RSA cubre el bloque completo y va al final.
/// </summary>
public static class UpdatePackage
{
    public const string Magic = "MUP1";
    private const int NonceLen = 12;
    private const int TagLen = 16;
    private const int SaltLen = 16;
    /// <summary>
    /// Iteration count is part of the format: Empaquetar and Abrir must use the same value, or
    /// every existing package stops decrypting.
    /// </summary>
    private const int Pbkdf2Iter = 210_000;

    public sealed class Cabecera
    {
        public int v { get; set; } = 1;
        public string version { get; set; } = "";
        public string creado { get; set; } = "";
    }

    /// <summary>Cifra el zip y lo empaqueta firmado con la llave privada.</summary>
    public static byte[] Empaquetar(byte[] zip, string version, string password, string privatePem)
    {
        // The creation time is written as an ISO 8601 round-trip string in UTC.
        var cab = new Cabecera { version = version, creado = DateTime.UtcNow.ToString("o") };
        var cabJson = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(cab));

        byte[] salt = RandomNumberGenerator.GetBytes(SaltLen);
        // A null password is treated like an empty one, so packing and opening both derive the
        // same key.
        byte[] key = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password ?? ""), salt, Pbkdf2Iter,
                                               HashAlgorithmName.SHA256, 32);
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceLen);
        // GCM does not pad, so the ciphertext is exactly the length of the zip.
        var cifrado = new byte[zip.Length];
        var tag = new byte[TagLen];
        using (var aes = new AesGcm(key, TagLen))
            aes.Encrypt(nonce, zip, cifrado, tag);

        // Bloque firmado: cabecera + salt + nonce + tag + cifrado
        using var firmado = new MemoryStream();
        // Length prefixes use BitConverter, so they follow the machine's byte order; both ends
        // must agree.
        firmado.Write(BitConverter.GetBytes(cabJson.Length));
        firmado.Write(cabJson);
        firmado.Write(salt); firmado.Write(nonce); firmado.Write(tag); firmado.Write(cifrado);
        byte[] bloque = firmado.ToArray();

        using var rsa = RSA.Create();
        rsa.ImportFromPem(privatePem.AsSpan());
        // The signature covers only the block, not the magic or the outer length.
        byte[] firma = rsa.SignData(bloque, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        using var salida = new MemoryStream();
        salida.Write(Encoding.ASCII.GetBytes(Magic));
        salida.Write(BitConverter.GetBytes(bloque.Length));
        salida.Write(bloque);
        salida.Write(firma);
        return salida.ToArray();
    }

    /// <summary>Lee la cabecera sin descifrar (para mostrar versión en pre-instalación).</summary>
    public static Cabecera? LeerCabecera(byte[] archivo)
    {
        int o = 0;
        // Needs at least four bytes; a shorter file throws ArgumentException, not
        // InvalidDataException.
        if (Encoding.ASCII.GetString(archivo, 0, Magic.Length) != Magic)
            throw new InvalidDataException("No es un paquete de actualización de Marchante (.mup).");
        o += Magic.Length;
        int lenBloque = BitConverter.ToInt32(archivo, o); o += 4;
        int lenCab = BitConverter.ToInt32(archivo, o); o += 4;
        // The header is read without checking the signature, so its version is only for display.
        return JsonSerializer.Deserialize<Cabecera>(Encoding.UTF8.GetString(archivo, o, lenCab));
    }

    /// <summary>
    ///     Verifica la firma RSA contra la llave pública y descifra con la contraseña.
    ///     Devuelve la versión y los bytes del zip original.
    ///     Lanza InvalidDataException si la firma no es válida o la contraseña es incorrecta.
    /// </summary>
    public static (string version, byte[] zip) Abrir(byte[] archivo, string password, string publicPem)
    {
        int o = 0;
        if (Encoding.ASCII.GetString(archivo, 0, Magic.Length) != Magic)
            throw new InvalidDataException("No es un paquete de actualización de Marchante (.mup).");
        o += Magic.Length;
        int lenBloque = BitConverter.ToInt32(archivo, o); o += 4;
        var bloque = archivo[o..(o + lenBloque)];
        // Everything after the block is taken as the signature, so trailing bytes break
        // verification.
        var firma = archivo[(o + lenBloque)..];

        using (var rsa = RSA.Create())
        {
            rsa.ImportFromPem(publicPem.AsSpan());
            // The signature is checked before any field inside the block is parsed or decrypted.
            if (!rsa.VerifyData(bloque, firma, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                throw new InvalidDataException("La firma del paquete no es válida (no lo emitió el proveedor).");
        }

        int p = 0;
        int lenCab = BitConverter.ToInt32(bloque, p); p += 4;
        var cab = JsonSerializer.Deserialize<Cabecera>(Encoding.UTF8.GetString(bloque, p, lenCab))!; p += lenCab;
        byte[] salt = bloque[p..(p + SaltLen)]; p += SaltLen;
        byte[] nonce = bloque[p..(p + NonceLen)]; p += NonceLen;
        byte[] tag = bloque[p..(p + TagLen)]; p += TagLen;
        byte[] cifrado = bloque[p..];

        // The key is derived again with the salt stored in the package.
        byte[] key = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password ?? ""), salt, Pbkdf2Iter,
                                               HashAlgorithmName.SHA256, 32);
        var zip = new byte[cifrado.Length];
        using var aes = new AesGcm(key, TagLen);
        // A wrong password or altered data fails the tag check; it is reported as
        // InvalidDataException, like a bad signature.
        try { aes.Decrypt(nonce, cifrado, tag, zip); }
        catch (AuthenticationTagMismatchException)
        { throw new InvalidDataException("La contraseña del paquete no es correcta o el paquete está dañado."); }
        return (cab.version, zip);
    }

    /// <summary>Compara versiones "1.2.3"; positivo si a &lt; b, negativo si a &gt; b.</summary>
    public static int Comparar(string a, string b)
    {
        // Parts that are not numbers count as 0, so "1.2.beta" compares like "1.2.0".
        int[] P(string s) => (s ?? "0").Split('.', '-', '+').Select(x =>
            int.TryParse(x, out int n) ? n : 0).ToArray();
        var A = P(a); var B = P(b);
        for (int i = 0; i < Math.Max(A.Length, B.Length); i++)
        {
            int x = i < A.Length ? A[i] : 0, y = i < B.Length ? B[i] : 0;
            // The sign is reversed: for example, comparing "1.2" with "1.10" gives 10 - 2 = 8,
            // which is positive because b is newer.
            if (x != y) return y - x;
        }
        return 0;
    }
}
