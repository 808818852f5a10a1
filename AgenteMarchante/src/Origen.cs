using System.Collections.Generic;

static class Origen
{
    /// <summary>
    /// Shared list of extra allowed addresses and web origins, compared lowercase and without
    /// trailing slash; Main replaces it with the list loaded from the config file.
    /// </summary>
    public static List<string> Extra = new();

    public static bool Permitido(System.Net.IPAddress ip)
    {
        if (System.Net.IPAddress.IsLoopback(ip)) return true; // 127.0.0.1, ::1
        // LAN privada (IPv4): 10.0.0.0/8, 172.16.0.0/12, 192.168.0.0/16
        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        {
            byte[] b = ip.GetAddressBytes();
            if (b[0] == 10) return true;
            if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true;
            if (b[0] == 192 && b[1] == 168) return true;
        }
        // IPv4-mapped IPv6 addresses fail the IPv4 family check above, so the embedded IPv4 part
        // is parsed and checked again by recursion.
        string s = ip.ToString().ToLowerInvariant();
        if (s.StartsWith("::ffff:"))
        {
            System.Net.IPAddress v4;
            if (System.Net.IPAddress.TryParse(s.Substring(7), out v4)) return Permitido(v4);
            return false;
        }
        return Extra.Contains(s);
    }

    // Orígenes web extra: localhost/127.0.0.1 cualquier puerto (navegador en el mismo equipo)
    public static bool OrigenWebPermitido(string origin)
    {
        if (string.IsNullOrEmpty(origin)) return false;
        string s = origin.Trim().TrimEnd('/').ToLowerInvariant();
        if (Extra.Contains(s)) return true;
        System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(s, @"^https?://(?:localhost|127\.0\.0\.1)(?::\d{1,5})?$");
        if (!m.Success) return false;
        int puerto = 0, esquema = s.IndexOf("//");
        int colon = s.IndexOf(':', esquema + 2);
        // With no port in the origin, puerto stays 0 and the origin is allowed.
        if (colon > 0) int.TryParse(s.Substring(colon + 1), out puerto);
        // Port 8888 on localhost is refused even though it matches the pattern.
        return puerto != 8888; // evitar web server local dejado por desarrollo.
    }

    // Acepta la petición si viene de este equipo o de la red local y, cuando trae Origin, si ese
    // origen web está permitido.
    public static bool Autorizado(System.Net.HttpListenerRequest req)
    {
        if (req.RemoteEndPoint is null || !Permitido(req.RemoteEndPoint.Address)) return false;
        string? origin = req.Headers["Origin"];
        return origin is null || OrigenWebPermitido(origin);
    }

    // Cabeceras CORS para un origen permitido: se devuelve ese origen (no "*").
    public static void Cors(System.Net.HttpListenerRequest req, System.Net.HttpListenerResponse res)
    {
        string? origin = req.Headers["Origin"];
        if (origin is null || !OrigenWebPermitido(origin)) return;
        res.Headers["Access-Control-Allow-Origin"] = origin.Trim();
        res.Headers["Vary"] = "Origin";
        res.Headers["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS";
        res.Headers["Access-Control-Allow-Headers"] = "Content-Type";
    }
}
