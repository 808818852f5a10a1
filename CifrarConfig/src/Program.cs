using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Cifra, con DPAPI, los secretos de un appsettings.json YA extraído del POS.exe:
/// coloca este programa junto al JSON (en la carpeta publish) y correlo en la
/// máquina donde corre POS.exe. Cifra la cadena de conexión, los tokens y demás secretos.
///
/// Idempotente: lo que ya empieza con "enc:v1:" se deja como está.
/// </summary>
internal class Program
{
    private static int Main(string[] args)
    {
        var entropia = System.Text.Encoding.UTF8.GetBytes("POS-M::appsettings::v1::2026");

        Console.WriteLine();
        Console.WriteLine("  ===== POS - Cifrar appsettings.json =====");
        Console.WriteLine();

        int resultado = 0;
        try
        {
            string? directorioApp = AppContext.BaseDirectory;
            string? directorioActual = Directory.GetCurrentDirectory();

            string? dondeEsta = null;
            string rutaPrograma = Path.Combine(directorioApp, "appsettings.json");
            string rutaActual = Path.Combine(directorioActual, "appsettings.json");

            if (File.Exists(rutaPrograma)) dondeEsta = rutaPrograma;
            else if (File.Exists(rutaActual)) dondeEsta = rutaActual;

            Console.WriteLine("  Junto al programa : " + rutaPrograma);
            Console.WriteLine("  Directorio actual : " + rutaActual);
            Console.WriteLine();

            if (dondeEsta == null)
            {
                Console.WriteLine("  [X] No encontre appsettings.json en ninguna de las dos rutas.");
                Console.WriteLine("      Copia CifrarConfig.exe a la carpeta publish\\ (junto a POS.exe)");
                Console.WriteLine("      y vuelve a correr.");
                resultado = 1;
            }
            else
            {
                Console.WriteLine("  Usando: " + dondeEsta);
                Console.WriteLine();

                var raiz = JsonNode.Parse(File.ReadAllText(dondeEsta)) as JsonObject
                           ?? throw new Exception("appsettings.json no es un objeto JSON valido.");

                int cambios = 0;
                cambios += CifrarSeccion(raiz, "ConnectionStrings", "Maria", "cadena de conexion a la base", entropia);
                cambios += CifrarSeccion(raiz, "Pos", "ApiToken",          "token del API",              entropia);
                cambios += CifrarSeccion(raiz, "Licencia", "Token",        "token del registro de licencias", entropia);
                cambios += CifrarSeccion(raiz, "Licencia", "Endpoint",     "URL del registro de licencias", entropia);
                cambios += CifrarSeccion(raiz, "Actualizador", "Password", "clave de los paquetes de actualizacion", entropia);

                if (cambios == 0)
                {
                    Console.WriteLine();
                    Console.WriteLine("  Nada que hacer: ya estaba cifrado (o no habia secretos que cifrar).");
                }
                else
                {
                    string respaldo = dondeEsta + ".plano.bak";
                    File.Copy(dondeEsta, respaldo, overwrite: true);
                    File.WriteAllText(dondeEsta,
                        raiz.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));

                    Console.WriteLine();
                    Console.WriteLine($"  [OK] {cambios} secreto(s) cifrado(s).");
                    Console.WriteLine("       Respaldo del original en: " + Path.GetFileName(respaldo));
                    Console.WriteLine();
                    Console.WriteLine("  Abre appsettings.json y confirma que la linea Maria dice  enc:v1:...");
                    Console.WriteLine();
                    Console.WriteLine("  >>> IMPORTANTE: borra  " + Path.GetFileName(respaldo));
                    Console.WriteLine("      (todavia tiene el password en texto plano).");
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine();
            Console.WriteLine("  [X] ERROR: " + ex.Message);
            resultado = 1;
        }

        Console.WriteLine();
        Console.WriteLine("  Presiona Enter para salir...");
        Console.ReadLine();
        return resultado;
    }

    internal static int CifrarSeccion(JsonObject raiz, string seccion, string clave,
        string etiqueta, byte[] entropia)
    {
        if (raiz[seccion] is not JsonObject nodoSeccion || nodoSeccion[clave] is null)
        {
            Console.WriteLine($"  - {seccion}:{clave} ({etiqueta}): no encontrado, lo omito.");
            return 0;
        }

        string valorActual = nodoSeccion[clave]!.GetValue<string>();
        if (string.IsNullOrEmpty(valorActual))
        {
            Console.WriteLine($"  - {seccion}:{clave} ({etiqueta}): vacio, lo omito.");
            return 0;
        }

        if (valorActual.StartsWith("enc:v1:", StringComparison.Ordinal))
        {
            Console.WriteLine($"  - {seccion}:{clave} ({etiqueta}): ya estaba cifrado.");
            return 0;
        }

        byte[] protegido = Dpapi.Proteger(System.Text.Encoding.UTF8.GetBytes(valorActual), entropia);
        nodoSeccion[clave] = "enc:v1:" + Convert.ToBase64String(protegido);

        Console.WriteLine($"  - {seccion}:{clave} ({etiqueta}): CIFRADO.");
        return 1;
    }
}

/// <summary>
/// Envoltura DPAPI con el formato enc:v1: y la misma entropía que usa POS.exe,
/// para que POS.exe pueda descifrarlo desde la misma máquina.
/// </summary>
internal static class Dpapi
{
    private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;
    private const int CRYPTPROTECT_LOCAL_MACHINE = 0x4;

    [System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref DATA_BLOB pDataIn, string szDataDescr, ref DATA_BLOB pOptionalEntropy,
        nint pvReserved, nint pPromptStruct, int dwFlags, out DATA_BLOB pDataOut);

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint hMem);

    public static byte[] Proteger(byte[] datos, byte[] entropia)
    {
        DATA_BLOB entrada = default, entropiaBlob = default, salida = default;
        try
        {
            CopiarA(ref entrada, datos);
            CopiarA(ref entropiaBlob, entropia);
            int flags = CRYPTPROTECT_UI_FORBIDDEN | CRYPTPROTECT_LOCAL_MACHINE;
            if (!CryptProtectData(ref entrada, "POS", ref entropiaBlob,
                    nint.Zero, nint.Zero, flags, out salida))
                throw new System.ComponentModel.Win32Exception(
                    System.Runtime.InteropServices.Marshal.GetLastWin32Error(), "CryptProtectData fallo");
            var resultado = new byte[salida.cbData];
            System.Runtime.InteropServices.Marshal.Copy(salida.pbData, resultado, 0, salida.cbData);
            return resultado;
        }
        finally
        {
            if (entrada.pbData != nint.Zero) System.Runtime.InteropServices.Marshal.FreeHGlobal(entrada.pbData);
            if (entropiaBlob.pbData != nint.Zero) System.Runtime.InteropServices.Marshal.FreeHGlobal(entropiaBlob.pbData);
            if (salida.pbData != nint.Zero) LocalFree(salida.pbData);
        }
    }

    private static void CopiarA(ref DATA_BLOB blob, byte[] datos)
    {
        blob.cbData = datos.Length;
        blob.pbData = System.Runtime.InteropServices.Marshal.AllocHGlobal(datos.Length == 0 ? 1 : datos.Length);
        if (datos.Length > 0)
            System.Runtime.InteropServices.Marshal.Copy(datos, 0, blob.pbData, datos.Length);
    }

    private struct DATA_BLOB
    {
        public int cbData;
        public nint pbData;
    }
}
