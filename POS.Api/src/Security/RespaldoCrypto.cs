using System.Security.Cryptography;
using System.Text;

namespace POS.Api.Security;

/// <summary>
/// Cifrado del archivo de respaldo (.mbak) y del paquete de recuperación (.mrec).
///
/// .mbak  — respaldo del CLIENTE. Cifrado híbrido al importarlo en el soporte:
///    1. DEK aleatoria (32 bytes, AES-256) → cifra el ZIP con AES-256-GCM.
///    2. DEK cifrada con la clave PÚBLICA RSA-OAEP-SHA256 del soporte, guardada
///       en la cabecera. Solo el soporte (con su clave privada) puede recuperarla.
///    3. La cabecera es texto JSON, así se sabe el cliente y la fecha sin
///       abrir el archivo (el listado de respaldos del soporte la lee sola).
///
///    Formato: [MAGIC 5][lenCab 4][cabecera JSON][nonce 12][tag 16][ciphertext]
///
/// .mrec  — recuperación de emergencia. Lo emite el soporte a un cliente
///    específico: el contenido viaja cifrado con AES-GCM con una DEK que a su vez
///    va cifrada con una clave derivada (PBKDF2) de la huella de HARDWARE del
///    cliente. El archivo, aun yendo por mail, solo se abre en esa máquina. El
///    agente verifica la firma con la clave PÚBLICA.
/// </summary>
public static class RespaldoCrypto
{
    public const string Magic = "MBAK1";
    private const int NonceLen = 12;
    private const int TagLen = 16;
    private const int DekLen = 32;
    private const int SaltLen = 16;
    private const int Pbkdf2Iter = 210_000;

    // ───────────────────────── EMPAQUETADO (agente) ─────────────────────────

    public static byte[] NuevaDek() => RandomNumberGenerator.GetBytes(DekLen);

    /// <summary>DEK cifrada con la clave pública RSA del soporte (base64).</summary>
    public static string EnvolverRsa(byte[] dek, string publicPem)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicPem);
        return Convert.ToBase64String(rsa.Encrypt(dek, RSAEncryptionPadding.OaepSHA256));
    }

    /// <summary>Recupera la DEK con la clave privada RSA (lado soporte).</summary>
    public static byte[] AbrirRsa(string dekRsaB64, string privatePem)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(privatePem);
        return rsa.Decrypt(Convert.FromBase64String(dekRsaB64), RSAEncryptionPadding.OaepSHA256);
    }

    /// <summary>Clave de recuperación de texto para dictar por teléfono (grupos de 4, base32).</summary>
    public static string NuevaClaveRecuperacion()
    {
        // 13 random bytes are 104 bits, which Base32 turns into 21 characters (20 full groups of 5
        // bits plus one padded group), so the code reads as 4-4-4-4-4-1 after the dashes are
        // added.
        var b = RandomNumberGenerator.GetBytes(13);
        var s = Base32(b);
        var sb = new StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            // A dash goes in before every fourth character except the first, so no dash is ever
            // leading or trailing; Normaliza strips the dashes again before use.
            if (i > 0 && i % 4 == 0) sb.Append('-');
            sb.Append(s[i]);
        }
        return sb.ToString();
    }

    public sealed record Recuperacion(string DekRecoveryB64, string SaltB64, string NonceB64,
                                      string VerifierB64);

    /// <summary>Cifra la DEK con una clave derivada de la clave de recuperación (AES-GCM).</summary>
    public static Recuperacion EnvolverRecuperacion(byte[] dek, string clave)
    {
        // Salt and nonce are fresh on every call, so wrapping the same DEK with the same code
        // twice gives different outputs; both must be stored in the header to reopen it.
        var salt = RandomNumberGenerator.GetBytes(SaltLen);
        var key  = Kek(clave, salt);
        var nonce = RandomNumberGenerator.GetBytes(NonceLen);
        var cifrado = new byte[dek.Length];
        var tag = new byte[TagLen];
        using (var aes = new AesGcm(key, TagLen)) aes.Encrypt(nonce, dek, cifrado, tag);
        // The stored value is ciphertext followed by the 16-byte tag; AbrirRecuperacion splits it
        // back on that last 16 bytes, so the order must stay as it is.
        var dekC = new byte[cifrado.Length + TagLen];
        Buffer.BlockCopy(cifrado, 0, dekC, 0, cifrado.Length);
        Buffer.BlockCopy(tag, 0, dekC, cifrado.Length, TagLen);

        // Verificador: PBKDF2 con otra sal que la de la llave, para validar la clave sin abrir la DEK.
        var verifier = Rfc2898DeriveBytes.Pbkdf2(Normaliza(clave), Concat(salt, Encoding.ASCII.GetBytes("verify")),
                                                 Pbkdf2Iter, HashAlgorithmName.SHA256, 16);
        return new Recuperacion(Convert.ToBase64String(dekC), Convert.ToBase64String(salt),
            Convert.ToBase64String(nonce), Convert.ToBase64String(verifier));
    }

    /// <summary>Verifica la clave de recuperación sin tocar la DEK (validar en formulario).</summary>
    public static bool ClaveRecuperacionValida(string clave, string saltB64, string verifierB64)
    {
        var salt = Convert.FromBase64String(saltB64);
        var verificador = Rfc2898DeriveBytes.Pbkdf2(Normaliza(clave), Concat(salt, Encoding.ASCII.GetBytes("verify")),
                                                    Pbkdf2Iter, HashAlgorithmName.SHA256, 16);
        // FixedTimeEquals returns false when the lengths differ, so a truncated verifier simply
        // fails instead of throwing.
        return CryptographicOperations.FixedTimeEquals(verificador, Convert.FromBase64String(verifierB64));
    }

    public static byte[] AbrirRecuperacion(string dekRecoveryB64, string clave, string saltB64, string nonceB64)
    {
        var data = Convert.FromBase64String(dekRecoveryB64);
        // The input must hold at least 16 bytes or the range throws; a wrong code or altered data
        // makes Decrypt throw AuthenticationTagMismatchException rather than return a bad DEK.
        var cifrado = data[..^TagLen];
        var tag = data[^TagLen..];
        var key = Kek(clave, Convert.FromBase64String(saltB64));
        var dek = new byte[cifrado.Length];
        using var aes = new AesGcm(key, TagLen);
        aes.Decrypt(Convert.FromBase64String(nonceB64), cifrado, tag, dek);
        return dek;
    }

    /// <summary>
    /// The same normalized code and salt always give the same 32-byte key, so the salt in the
    /// header is needed to rebuild it.
    /// </summary>
    private static byte[] Kek(string clave, byte[] salt)
        => Rfc2898DeriveBytes.Pbkdf2(Normaliza(clave), salt, Pbkdf2Iter, HashAlgorithmName.SHA256, DekLen);

    /// <summary>La clave se lee por teléfono: se admiten guiones y mayúsculas/minúsculas.</summary>
    private static byte[] Normaliza(string clave)
        => Encoding.UTF8.GetBytes((clave ?? "").Replace("-", "").Replace(" ", "").ToUpperInvariant());

    public static byte[] Empaquetar(byte[] plano, byte[] dek, Cabecera cab)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceLen);
        var ct = new byte[plano.Length];
        var tag = new byte[TagLen];
        // The header JSON is not covered by the GCM tag, so editing the header is not detected by
        // the payload decryption.
        using (var aes = new AesGcm(dek, TagLen)) aes.Encrypt(nonce, plano, ct, tag);

        var cabJson = Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(cab));
        using var ms = new MemoryStream();
        ms.Write(Encoding.ASCII.GetBytes(Magic));
        // BitConverter writes the length in the machine's byte order; Desempaquetar reads it the
        // same way, so both sides must run on the same endianness.
        ms.Write(BitConverter.GetBytes(cabJson.Length));
        ms.Write(cabJson);
        ms.Write(nonce);
        ms.Write(tag);
        ms.Write(ct);
        return ms.ToArray();
    }

    // ───────────────────────── DESEMPAQUETADO (soporte) ─────────────────────────

    /// <summary>Lee cabecera + nonce + tag + ciphertext. Solo se valida la marca inicial; el descifrado se hace aparte.</summary>
    public static (Cabecera cab, byte[] nonce, byte[] tag, byte[] ct) Desempaquetar(byte[] archivo)
    {
        int off = 0;
        // A file shorter than the magic, or a header length beyond the file, throws
        // ArgumentException rather than InvalidDataException.
        var magic = Encoding.ASCII.GetString(archivo, 0, Magic.Length); off += Magic.Length;
        if (magic != Magic) throw new InvalidDataException("No es un respaldo de Synevex (.mbak).");
        int lenCab = BitConverter.ToInt32(archivo, off); off += 4;
        var cab = System.Text.Json.JsonSerializer.Deserialize<Cabecera>(Encoding.UTF8.GetString(archivo, off, lenCab))!;
        off += lenCab;
        var nonce = archivo[off..(off + NonceLen)]; off += NonceLen;
        var tag   = archivo[off..(off + TagLen)];   off += TagLen;
        // Everything after the tag is ciphertext; no length is stored for it, so nothing may be
        // appended after it.
        var ct    = archivo[off..];
        return (cab, nonce, tag, ct);
    }

    public static byte[] DescifrarPayload(byte[] nonce, byte[] tag, byte[] ct, byte[] dek)
    {
        var plano = new byte[ct.Length];
        using var aes = new AesGcm(dek, TagLen);
        aes.Decrypt(nonce, ct, tag, plano);
        return plano;
    }

    // ───────────────────────── RECUPERACIÓN (.mrec) ─────────────────────────

    public const string MagicRec = "MREC1";

    /// <summary>
    /// Empaqueta el respaldo para UN cliente: el contenido va cifrado con una DEK
    /// envuelta con una clave derivada de su huella. Lo firma el soporte con su clave privada.
    /// </summary>
    public static byte[] EmpaquetarMrec(byte[] sql, string huellaDestino, string cliente, string privatePem)
    {
        var cab = new CabeceraRec
        {
            creado = DateTime.UtcNow.ToString("o"),
            cliente = cliente,
            huellaDestino = huellaDestino
        };
        var cabJson = Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(cab));

        // 2 capas: el contenido va cifrado con una llave aleatoria (DEK), y
        // esa llave va cifrada con la huella. Así el mismo contenido se puede
        // recifrar a un equipo NUEVO con su huella, sin rehacer todo.
        var dek = RandomNumberGenerator.GetBytes(DekLen);
        // The random DEK is what allows the content layer to be kept while only the 32-byte
        // wrapped DEK is redone for a new fingerprint.
        var nonce1 = RandomNumberGenerator.GetBytes(NonceLen);
        var ct1 = new byte[sql.Length];
        var tag1 = new byte[TagLen];
        using (var aes = new AesGcm(dek, TagLen)) aes.Encrypt(nonce1, sql, ct1, tag1);

        var salt = RandomNumberGenerator.GetBytes(SaltLen);
        // The fingerprint works like a password here: the 210,000 PBKDF2 iterations are what make
        // guessing one costly.
        var key = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(huellaDestino), salt, Pbkdf2Iter, HashAlgorithmName.SHA256, DekLen);
        var nonce2 = RandomNumberGenerator.GetBytes(NonceLen);
        var ct2 = new byte[dek.Length];
        var tag2 = new byte[TagLen];
        using (var aes = new AesGcm(key, TagLen)) aes.Encrypt(nonce2, dek, ct2, tag2);

        using var cuerpo = new MemoryStream();
        cuerpo.Write(BitConverter.GetBytes(cabJson.Length));
        cuerpo.Write(cabJson);
        cuerpo.Write(salt);
        cuerpo.Write(nonce2);
        cuerpo.Write(tag2);
        cuerpo.Write(ct2);
        cuerpo.Write(nonce1);
        cuerpo.Write(tag1);
        cuerpo.Write(ct1);
        // The signature covers header, salt, nonces, tags and both ciphertexts, so any change to
        // the destination fingerprint breaks verification.
        var datos = cuerpo.ToArray();

        using var rsa = RSA.Create();
        rsa.ImportFromPem(privatePem);
        var firma = rsa.SignData(datos, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        using var ms = new MemoryStream();
        ms.Write(Encoding.ASCII.GetBytes(MagicRec));
        ms.Write(BitConverter.GetBytes(datos.Length));
        ms.Write(datos);
        ms.Write(firma);
        return ms.ToArray();
    }

    /// <summary>
    /// Verifica la firma del soporte y el destino, y devuelve el SQL.
    /// Lanza InvalidDataException si la firma no es del soporte o si el
    /// archivo es para OTRO equipo.
    /// </summary>
    public static byte[] AbrirMrec(byte[] archivo, string huellaActual, string publicPem)
    {
        int off = 0;
        var magic = Encoding.ASCII.GetString(archivo, 0, MagicRec.Length); off += MagicRec.Length;
        if (magic != MagicRec) throw new InvalidDataException("No es un archivo de recuperación de Synevex (.mrec).");
        int tamDatos = BitConverter.ToInt32(archivo, off); off += 4;
        // The length prefix and magic are outside the signature; a wrong length just shifts bytes
        // between data and signature, and verification then fails.
        var datos = archivo[off..(off + tamDatos)];
        var firma = archivo[(off + tamDatos)..];

        using (var rsa = RSA.Create())
        {
            rsa.ImportFromPem(publicPem);
            // Verification comes before any parsing, so the header JSON and the offsets below are
            // read only from signed bytes.
            if (!rsa.VerifyData(datos, firma, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                throw new InvalidDataException("La firma del archivo de recuperación no es válida (no lo emitió el proveedor).");
        }

        int o = 0;
        int lenCab = BitConverter.ToInt32(datos, o); o += 4;
        var cab = System.Text.Json.JsonSerializer.Deserialize<CabeceraRec>(Encoding.UTF8.GetString(datos, o, lenCab))!; o += lenCab;
        // The fingerprint comparison ignores case, but key derivation below uses huellaActual byte
        // for byte; if the case differs, the check passes and the DEK decryption still fails.
        if (!string.Equals(cab.huellaDestino, huellaActual, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Este archivo de recuperación es para otro equipo.");

        // The offsets mirror the write order in EmpaquetarMrec: salt 16, nonce 12, tag 16, wrapped
        // DEK 32, then nonce, tag and the rest as content.
        var salt2 = datos[o..(o += SaltLen)];
        var nonce2 = datos[o..(o += NonceLen)];
        var tag2 = datos[o..(o += TagLen)];
        var ct2 = datos[o..(o += DekLen)];
        var nonce1 = datos[o..(o += NonceLen)];
        var tag1 = datos[o..(o += TagLen)];
        var ct1 = datos[o..];

        // 1) la llave (DEK) con la huella de este equipo
        var key = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(huellaActual), salt2, Pbkdf2Iter, HashAlgorithmName.SHA256, DekLen);
        var dek = new byte[DekLen];
        using (var aes = new AesGcm(key, TagLen)) aes.Decrypt(nonce2, ct2, tag2, dek);

        // 2) el contenido con la DEK
        var sql = new byte[ct1.Length];
        using (var aes = new AesGcm(dek, TagLen)) aes.Decrypt(nonce1, ct1, tag1, sql);
        return sql;
    }

    private static byte[] Concat(byte[] a, byte[] b)
    {
        var r = new byte[a.Length + b.Length];
        a.CopyTo(r, 0); b.CopyTo(r, a.Length);
        return r;
    }

    private static string Base32(byte[] data)
    {
        const string alpha = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var sb = new StringBuilder();
        int bits = 0, value = 0;
        foreach (var b in data)
        {
            value = (value << 8) | b; bits += 8;
            // Bits are taken from the top of the accumulator 5 at a time, and at most 4 are left
            // over between bytes; value grows without masking, but only the low bits are read.
            while (bits >= 5) { sb.Append(alpha[(value >> (bits - 5)) & 31]); bits -= 5; }
        }
        // Leftover bits are padded on the right with zeros to make one last character; no '='
        // padding is added.
        if (bits > 0) sb.Append(alpha[(value << (5 - bits)) & 31]);
        return sb.ToString();
    }

    public sealed class Cabecera
    {
        public int v { get; set; } = 1;
        public string? cliente { get; set; }
        public string? huella { get; set; }
        public string creado { get; set; } = "";
        public string alg { get; set; } = "AES-256-GCM";
        /// <summary>DEK cifrada con la clave pública RSA del soporte (base64).</summary>
        public string dekRsa { get; set; } = "";
        /// <summary>DEK cifrada con la clave de recuperación de texto.</summary>
        public string dekRecovery { get; set; } = "";
        public string recoverySalt { get; set; } = "";
        public string recoveryNonce { get; set; } = "";
        public string recoveryVerifier { get; set; } = "";
    }

    public sealed class CabeceraRec
    {
        public int v { get; set; } = 1;
        public string? cliente { get; set; }
        public string creado { get; set; } = "";
        public string huellaDestino { get; set; } = "";
    }
}
