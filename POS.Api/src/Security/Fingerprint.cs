using System.Security.Cryptography;
using System.Net.NetworkInformation;
using System.Text;

namespace POS.Api.Security;

/// <summary>
/// Huella estable del equipo: hash SHA-256 de (serie de placa madre +
/// primera MAC fisica ordenada ascendente). No es TPM ni biometria;
/// solo una etiqueta de origen.
/// </summary>
public static class Fingerprint
{
    /// <summary>
    /// Computed once per process. Hardware changes made while the process is running are not seen
    /// until it restarts.
    /// </summary>
    private static string? _cache;

    public static string Huella()
    {
        if (_cache != null) return _cache;
        string placa = SerialBoard();
        string mac = MacPrincipal();
        // The "|" separator keeps board and MAC boundaries distinct. Fallback values such as
        // "NO-BOARD" still produce a stable hash.
        string raiz = placa + "|" + mac;
        using var sha = SHA256.Create();
        byte[] hash = sha.ComputeHash(
            System.Text.Encoding.UTF8.GetBytes(raiz));
        // Uppercase hex of 32 bytes, giving 64 characters.
        _cache = Convert.ToHexString(hash);
        return _cache;
    }

    /// <summary>Huella en formato legible para impresión y verificación física.</summary>
    public static string HuellaLegible()
    {
        string h = Huella();
        // Always safe, because the hash is 64 characters long. Only the first 80 bits are shown.
        string corta = h[..20];
        var sb = new StringBuilder();
        for (int i = 0; i < corta.Length; i++)
        {
            // Adds a dash every 4 characters, for example ABCD-EF01-2345-6789-ABCD, which is 24
            // characters in all.
            if (i > 0 && i % 4 == 0) sb.Append('-');
            sb.Append(corta[i]);
        }
        return sb.ToString();
    }

    // Toma como identidad la primera MAC REAL: adaptadores Ethernet o Wi-Fi,
    // descartando virtuales (Hyper-V, vEthernet, VMware, loopback, etc.).
    // Si ningún adaptador físico pasa el filtro, cae a la primera MAC
    // distinta de cero para no romper equipos sin Ethernet real.
    private static string MacPrincipal()
    {
        try
        {
            var macs = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet
                         || n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                .Where(n => !EsVirtual(n.Description) && !EsVirtual(n.Name))
                .Select(n => n.GetPhysicalAddress().GetAddressBytes())
                .Where(b => b.Length == 6 && b.Any(x => x != 0))
                .Select(b => Convert.ToHexString(b))
                .Distinct()
                .OrderBy(s => s)
                .ToList();
            if (macs.Count > 0) return macs[0];

            // Respaldo: cualquier adaptador con MAC distinta de cero.
            var mac = NetworkInterface.GetAllNetworkInterfaces()
                .Select(n => n.GetPhysicalAddress().GetAddressBytes())
                .Where(b => b.Length == 6 && b.Any(x => x != 0))
                .Select(b => Convert.ToHexString(b))
                .OrderBy(s => s)
                .FirstOrDefault();
            // Reached when no adapter has a 6-byte non-zero address. In that case every such
            // machine shares the same MAC part.
            return mac ?? "NO-MAC";
        }
        catch
        {
            // Any enumeration error also falls back, so Huella never throws because of networking.
            return "NO-MAC";
        }
    }

    /// <summary>
    /// Detecta adaptadores virtuales o irrelevantes por palabras clave de
    /// su descripción o nombre: virtual, VMware, Hyper-V, vEthernet,
    /// loopback, Bluetooth, VPN, TAP, túneles y Docker.
    /// </summary>
    private static bool EsVirtual(string? s)
    {
        if (string.IsNullOrEmpty(s)) return false;
        s = s.ToLowerInvariant();
        // Substring matching on lowercase text, so any name that merely contains one of these
        // words is excluded as well.
        return s.Contains("virtual") || s.Contains("vmware") || s.Contains("hyper-v")
            || s.Contains("vethernet") || s.Contains("loopback") || s.Contains("bluetooth")
            || s.Contains("vpn") || s.Contains("tap") || s.Contains("tunnel")
            || s.Contains("docker");
    }

    private static string SerialBoard()
    {
        string? w = Correr("powershell", "-NoProfile -Command \"(Get-CimInstance Win32_BaseBoard).SerialNumber\"");
        // PowerShell output can carry a trailing newline; it is trimmed before use.
        if (EsSerialValido(w))
            return w!.Trim();
        // Último recurso: wmic (Windows más antiguo).
        w = Correr("wmic", "baseboard get serialnumber");
        if (w != null)
        {
            // wmic prints a "SerialNumber" header and blank lines; the first remaining line is
            // taken as the serial.
            var l = w.Split('\n').Select(x => x.Trim())
                .Where(x => x.Length > 0 && !x.Equals("SerialNumber", StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (l.Count > 0 && EsSerialValido(l[0])) return l[0];
        }
        return "NO-BOARD";
    }

    // Valores de Win32_BaseBoard que no sirven como identificador único.
    private static bool EsSerialValido(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return false;
        s = s.Trim();
        string[] invalidos = { "default string", "to be filled by o.e.m.", "none", "n/a", "0", "unknown", "not specified" };
        // The comparison is on the trimmed, lowercased value, so placeholder serials are rejected
        // regardless of case.
        return !invalidos.Contains(s.ToLowerInvariant());
    }

    private static string? Correr(string exe, string args)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo(exe, args)
            { UseShellExecute = false, RedirectStandardOutput = true,
              RedirectStandardError = true, CreateNoWindow = true };
            using var p = System.Diagnostics.Process.Start(psi);
            if (p == null) return null;
            // Output is read before waiting, which avoids a deadlock on a full redirected pipe.
            // Stderr is redirected but never read.
            string o = p.StandardOutput.ReadToEnd();
            p.WaitForExit(4000);
            return o;
        }
        catch { return null; }
    }
}
