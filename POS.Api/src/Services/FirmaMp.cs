using System.Security.Cryptography;
using System.Text;

namespace POS.Api.Services;

/// <summary>
/// Verificación de firma de los webhooks de Mercado Pago.
///
/// El header x-signature llega como "ts=...,v1=...". Se arma el manifest, se calcula
/// el HMAC-SHA256 con el secreto y se compara en tiempo constante.
/// </summary>
public static class FirmaMp
{
    public static bool Valida(string? secreto, string? dataId, string? requestId, string? xSignature)
    {
        if (string.IsNullOrEmpty(secreto) || string.IsNullOrEmpty(dataId)
         || string.IsNullOrEmpty(requestId) || string.IsNullOrEmpty(xSignature)) return false;

        string? ts = null, v1 = null;
        foreach (var p in xSignature.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Splitting at the first '=' only keeps any later '=' inside the value. Pieces with no
            // '=' are skipped.
            var kv = p.Split('=', 2);
            if (kv.Length != 2) continue;
            if (kv[0].Trim() == "ts") ts = kv[1].Trim();
            else if (kv[0].Trim() == "v1") v1 = kv[1].Trim();
        }
        // Both ts and v1 are required. A header missing either is rejected.
        if (string.IsNullOrEmpty(ts) || string.IsNullOrEmpty(v1)) return false;

        // The manifest must match the provider's format exactly, including the trailing semicolon,
        // or the computed HMAC will differ.
        string manifest = $"id:{dataId};request-id:{requestId};ts:{ts};";
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secreto));
        var calc = Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(manifest))).ToLowerInvariant();

        var a = Encoding.UTF8.GetBytes(calc);
        var b = Encoding.UTF8.GetBytes(v1);
        // FixedTimeEquals compares in constant time. The length check returns false early when the
        // lengths differ, and v1 must be lowercase hex to match calc.
        return a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);
    }
}
