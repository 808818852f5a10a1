using System.Security.Cryptography;
using Dapper;
using POS.Api.Data;
using POS.Api.Services;
using MySqlConnector;

namespace POS.Api.Security;

/// <summary>
/// Gestiona la Llave de datos (DEK). La DEK es el material de cifrado del
/// respaldo. Vive en la fila singleton `seguridad`, cifrada localmente y
/// envuelta ademas con la clave publica RSA y la clave de recuperacion.
/// </summary>
public sealed class ClaveDatos
{
    /// <summary>
    /// PEM public key used to wrap the DEK. The same key is embedded in Integridad for verifying
    /// the executable signature.
    /// </summary>
    private const string ClavePublica =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAvFDg40cLwXklQyWrTlNY\n" +
        "p0zVFqG4/uKX8PXyspJ7+3X5M7X4TeFjTYsG5fH50W1Cu/XoAGAC8dfhbhZYEn8m\n" +
        "UDy/SZMFOgTeM377C1Y++j3udITgom4SrBSKjG9XVtCFLq4+KqFai7miKXTwMbJw\n" +
        "kGFqNy/byYfei/XfgmGG+Jc9tgA3qz7jT1p4nLTWpDJBBTjnUU0KiEU7DwihmMjK\n" +
        "YoLrmOV6CqD3t1PutiOxwaSdWaGmE7RTY/w6Tw8ZfhlYiysi8kPgsOcjKSqsj1oI\n" +
        "G584crvkBuxkOn3yA9ja6sAGXJzQdQ4P0Hms32FXrORdWkpI7TsXYDlAwK7q6owM\n" +
        "lQIDAQAB\n" +
        "-----END PUBLIC KEY-----";

    private readonly Db _db;
    public ClaveDatos(Db db) => _db = db;

    private async Task<Fila?> LeerAsync(System.Data.IDbConnection c) =>
        await c.QueryFirstOrDefaultAsync<Fila>(
            "SELECT dek_local, dek_rsa, dek_recovery, recovery_salt, recovery_nonce, recovery_verifier " +
            "FROM seguridad WHERE id=1");

    /// <summary>Indica si ya hay DEK propia (y por tanto respaldo envuelto).</summary>
    public async Task<bool> EstaInicializadaAsync()
    {
        using var c = await _db.OpenAsync();
        var f = await LeerAsync(c);
        // A row with an empty or null dek_local counts as not initialized, the same as a missing
        // row.
        return f?.dek_local is { Length: > 0 };
    }

    /// <summary>
    /// Genera DEK y sus envolturas la primera vez. Devuelve la clave de
    /// recuperacion en claro SOLO esa vez, sin conservarse ni registrarse;
    /// null si ya estaba inicializada.
    /// </summary>
    public async Task<string?> AsegurarAsync()
    {
        using var c = await _db.OpenAsync();
        var f = await LeerAsync(c);
        // Already initialized: returns null and leaves the existing DEK and recovery code
        // untouched, so repeated calls are harmless.
        if (f?.dek_local is { Length: > 0 }) return null;

        byte[] dek = RespaldoCrypto.NuevaDek();
        string clave = RespaldoCrypto.NuevaClaveRecuperacion();
        await GuardarEnvolturas(c, dek, clave);
        return clave;
    }

    /// <summary>
    /// Regenera la clave de recuperacion conservando la DEK (misma
    /// historia de respaldos).
    /// </summary>
    public async Task<string> RegenerarClaveAsync()
    {
        using var c = await _db.OpenAsync();
        // Throws if no DEK exists yet. Regenerating therefore requires AsegurarAsync to have run
        // first.
        byte[] dek = await DekAsync(c);
        string clave = RespaldoCrypto.NuevaClaveRecuperacion();
        // Rewrites all wrappings from the same DEK. After this the old recovery code no longer
        // matches the stored verifier.
        await GuardarEnvolturas(c, dek, clave);
        return clave;
    }

    /// <summary>DEK en claro para abrir un respaldo.</summary>
    public async Task<byte[]> DekAsync()
    {
        using var c = await _db.OpenAsync();
        return await DekAsync(c);
    }

    private async Task<byte[]> DekAsync(System.Data.IDbConnection c)
    {
        var f = await LeerAsync(c)
            ?? throw new InvalidOperationException("La llave de respaldos no está inicializada.");
        if (f.dek_local is not { Length: > 0 })
            throw new InvalidOperationException("La llave de respaldos no está inicializada.");
        // dek_local holds the SecretBox-encrypted Base64 text of the DEK, so it is decrypted first
        // and then Base64-decoded.
        return Convert.FromBase64String(SecretBox.Descifrar(f.dek_local));
    }

    /// <summary>
    /// Fija en BD la DEK y las envolturas heredadas de un respaldo ajeno,
    /// para que este equipo pueda seguir creando respaldos que la
    /// reconozcan.
    /// </summary>
    public async Task FijarDekRestauradaAsync(byte[] dek, RespaldoCrypto.Cabecera cab)
    {
        using var c = await _db.OpenAsync();
        // Upsert on id=1 keeps seguridad a single row. On update, huella and creado keep their
        // original values. The recovery fields are copied from the foreign header as they are,
        // because this machine does not have that recovery code.
        await c.ExecuteAsync(
            @"
            INSERT INTO seguridad (id, dek_local, dek_rsa, dek_recovery, recovery_salt, recovery_nonce, recovery_verifier, huella, creado)
            VALUES (1, @local, @rsa, @rec, @salt, @nonce, @ver, @huella, UTC_TIMESTAMP())
            ON DUPLICATE KEY UPDATE dek_local=@local, dek_rsa=@rsa, dek_recovery=@rec,
                recovery_salt=@salt, recovery_nonce=@nonce, recovery_verifier=@ver",
            new
            {
                local = SecretBox.Cifrar(Convert.ToBase64String(dek)),
                rsa = RespaldoCrypto.EnvolverRsa(dek, ClavePublica),
                rec = cab.dekRecovery,
                salt = cab.recoverySalt,
                nonce = cab.recoveryNonce,
                ver = cab.recoveryVerifier,
                huella = Fingerprint.Huella(),
            });
    }

    /// <summary>Cabecera del contenedor .mrec.</summary>
    public async Task<RespaldoCrypto.Cabecera> CabeceraAsync(string cliente)
    {
        using var c = await _db.OpenAsync();
        // Missing recovery fields become empty strings, so the header always has non-null values.
        var f = await LeerAsync(c) ?? throw new InvalidOperationException("Llave no inicializada.");
        return new RespaldoCrypto.Cabecera
        {
            creado = DateTime.UtcNow.ToString("o"),
            cliente = cliente,
            huella = Fingerprint.Huella(),
            dekRsa = f.dek_rsa ?? "",
            dekRecovery = f.dek_recovery ?? "",
            recoverySalt = f.recovery_salt ?? "",
            recoveryNonce = f.recovery_nonce ?? "",
            recoveryVerifier = f.recovery_verifier ?? "",
        };
    }

    public async Task<string?> DekRsaAsync()
    {
        using var c = await _db.OpenAsync();
        var f = await LeerAsync(c);
        return f?.dek_rsa;
    }

    /// <summary>Abre un contenedor .mrec con la huella de este equipo.</summary>
    public byte[] AbrirMrec(byte[] archivo)
        => RespaldoCrypto.AbrirMrec(archivo, Fingerprint.Huella(), ClavePublica);

    /// <summary>
    /// Recuperacion: genera DEK y sus envolturas nuevas, devolviendo la
    /// clave de recuperacion en claro UNA sola vez.
    /// </summary>
    public async Task<string> ForzarNuevaAsync()
    {
        // Unlike AsegurarAsync, this replaces an existing DEK unconditionally. Backups wrapped
        // only with the previous DEK can no longer be opened with the stored key.
        using var c = await _db.OpenAsync();
        byte[] dek = RespaldoCrypto.NuevaDek();
        string clave = RespaldoCrypto.NuevaClaveRecuperacion();
        await GuardarEnvolturas(c, dek, clave);
        return clave;
    }

    // ---------------------------------------------------------------------

    private async Task GuardarEnvolturas(System.Data.IDbConnection c, byte[] dek, string clave)
    {
        // The recovery wrapping is computed before the write, so a failure here leaves the stored
        // row unchanged.
        var rec = RespaldoCrypto.EnvolverRecuperacion(dek, clave);
        await c.ExecuteAsync(
            @"
            INSERT INTO seguridad (id, dek_local, dek_rsa, dek_recovery, recovery_salt, recovery_nonce, recovery_verifier, huella, creado)
            VALUES (1, @local, @rsa, @rec, @salt, @nonce, @ver, @huella, UTC_TIMESTAMP())
            ON DUPLICATE KEY UPDATE dek_local=@local, dek_rsa=@rsa, dek_recovery=@rec,
                recovery_salt=@salt, recovery_nonce=@nonce, recovery_verifier=@ver",
            new
            {
                local = SecretBox.Cifrar(Convert.ToBase64String(dek)),
                rsa = RespaldoCrypto.EnvolverRsa(dek, ClavePublica),
                rec = rec.DekRecoveryB64,
                salt = rec.SaltB64,
                nonce = rec.NonceB64,
                ver = rec.VerifierB64,
                huella = Fingerprint.Huella(),
            });
    }

    private sealed class Fila
    {
        public byte[]? dek_local { get; set; }
        public string? dek_rsa { get; set; }
        public string? dek_recovery { get; set; }
        public string? recovery_salt { get; set; }
        public string? recovery_nonce { get; set; }
        public string? recovery_verifier { get; set; }
    }
}
