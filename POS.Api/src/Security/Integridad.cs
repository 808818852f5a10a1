using System.Security.Cryptography;

namespace POS.Api.Security;

/// <summary>
/// Verifica que el ejecutable no fue alterado tras el build. El instalador
/// genera POS.firma (firma RSA del SHA-256 del POS.exe, verificable con la
/// clave pública incrustada). El arranque comprueba; si el archivo de firma
/// no existe (build de desarrollo), no bloquea.
/// </summary>
public static class Integridad
{
    public enum Resultado { SinFirma, Ok, Alterado }
    private static readonly object _lock = new();
    private static Resultado? _cache;

    public static Resultado Revisar()
    {
        // Double-checked: later calls skip the lock once a result exists. The result never changes
        // for the life of the process.
        if (_cache is { } c) return c; // memoiza el resultado; no recalcula por request
        lock (_lock)
        {
            _cache ??= Calcular();
            return _cache.Value;
        }
    }

    private static Resultado Calcular()
    {
        try
        {
            string? exe = Environment.ProcessPath;
            // With no resolvable process path, the check reports SinFirma, the same as a
            // development build.
            if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
                return Resultado.SinFirma;

            string firma = Path.Combine(Path.GetDirectoryName(exe)!, "POS.firma");
            if (!File.Exists(firma))
                return Resultado.SinFirma; // build de desarrollo

            // Hash del exe; el stream se cierra antes de verificar.
            byte[] hash;
            // The whole file is hashed; the signature covers the SHA-256 of the executable bytes
            // exactly.
            using (var fs = File.OpenRead(exe))
                using (var sha = SHA256.Create()) hash = sha.ComputeHash(fs);

            // Una firma presente pero ilegible no es un build de desarrollo.
            byte[] sig;
            // Surrounding whitespace and newlines in the signature file are tolerated.
            try { sig = Convert.FromBase64String(File.ReadAllText(firma).Trim()); }
            catch (FormatException) { return Resultado.Alterado; }

            using var rsa = RSA.Create();
            rsa.ImportFromPem("""
                -----BEGIN PUBLIC KEY-----
                MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAvFDg40cLwXklQyWrTlNY
                p0zVFqG4/uKX8PXyspJ7+3X5M7X4TeFjTYsG5fH50W1Cu/XoAGAC8dfhbhZYEn8m
                UDy/SZMFOgTeM377C1Y++j3udITgom4SrBSKjG9XVtCFLq4+KqFai7miKXTwMbJw
                kGFqNy/byYfei/XfgmGG+Jc9tgA3qz7jT1p4nLTWpDJBBTjnUU0KiEU7DwihmMjK
                YoLrmOV6CqD3t1PutiOxwaSdWaGmE7RTY/w6Tw8ZfhlYiysi8kPgsOcjKSqsj1oI
                G584crvkBuxkOn3yA9ja6sAGXJzQdQ4P0Hms32FXrORdWkpI7TsXYDlAwK7q6owM
                lQIDAQAB
                -----END PUBLIC KEY-----
                """);
            try
            {
                // Expects a PKCS#1 v1.5 signature over the SHA-256 hash. A mismatch in the key,
                // padding or hash makes every build report Alterado.
                return rsa.VerifyHash(hash, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                    ? Resultado.Ok : Resultado.Alterado;
            }
            catch (CryptographicException)
            {
                return Resultado.Alterado;
            }
        }
        catch
        {
            // Any other error, for example an I/O failure reading the executable, yields SinFirma,
            // which does not block startup.
            return Resultado.SinFirma;
        }
    }
}
