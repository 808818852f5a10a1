/*
 * Wraps Windows DPAPI through P/Invoke to turn a UTF-8 string into a protected byte blob and back.
 * Each public method copies managed bytes into unmanaged buffers with ToBlob and passes them to
 * crypt32 along with a fixed entropy. It copies the result back with FromBlob, then in finally
 * frees the input buffers with FreeHGlobal and the DPAPI-allocated output with LocalFree.
 * Descifrar succeeds only when it is given the same entropy that Cifrar used.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace POS.Api.Security;

/// <summary>
/// Cifrado local del token de Mercado Pago usando la API de Windows
/// CryptProtectData/CryptUnprotectData (DPAPI). El blob que devuelve está
/// protegido con la clave de la máquina actual: aunque alguien copie
/// el archivo de configuración a otro equipo, no puede descifrarlo.
///
/// Solo funciona en Windows (todos los puntos del proyecto corren en Windows).
/// </summary>
public static class SecretBox
{
    /// <summary>
    /// Sequential layout matches the native DATA_BLOB field order: byte count first, then the data
    /// pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DATA_BLOB
    {
        public int cbData;
        public IntPtr pbData;
    }

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report the native failure code in the exception
    /// messages.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref DATA_BLOB pDataIn,
        string szDataDescr,
        ref DATA_BLOB pOptionalEntropy,
        IntPtr pvReserved,
        IntPtr pPromptStruct,
        int dwFlags,
        ref DATA_BLOB pDataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(
        ref DATA_BLOB pDataIn,
        IntPtr ppszDataDescr,
        ref DATA_BLOB pOptionalEntropy,
        IntPtr pvReserved,
        IntPtr pPromptStruct,
        int dwFlags,
        ref DATA_BLOB pDataOut);

    /// <summary>
    /// DPAPI allocates the output blob itself, and LocalFree is how that buffer is released.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr hMem);

    private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;
    /// <summary>
    /// Combined in Cifrar, this ties protection to the machine rather than the user, so any account
    /// on the same computer can unprotect the blob.
    /// </summary>
    private const int CRYPTPROTECT_LOCAL_MACHINE = 0x4;

    // Entropía fija de la aplicación (no inventamos claves aleatorias guardadas en archivos).
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("POS.MercadoPago.Point.v1");

    private static DATA_BLOB ToBlob(byte[] data)
    {
        var b = new DATA_BLOB { cbData = data.Length };
        // Empty input still gets a one-byte allocation so pbData is never zero; cbData stays 0, so
        // DPAPI reads nothing from it.
        b.pbData = Marshal.AllocHGlobal(data.Length == 0 ? 1 : data.Length);
        if (data.Length > 0) Marshal.Copy(data, 0, b.pbData, data.Length);
        return b;
    }

    /// <summary>
    /// The caller still owns b.pbData and must free it after this copy.
    /// </summary>
    private static byte[] FromBlob(DATA_BLOB b)
    {
        var buffer = new byte[b.cbData];
        Marshal.Copy(b.pbData, buffer, 0, b.cbData);
        return buffer;
    }

    public static byte[] Cifrar(string textoPlano)
    {
        var inBlob = ToBlob(Encoding.UTF8.GetBytes(textoPlano));
        var entBlob = ToBlob(Entropy);
        // Starts zeroed, so if DPAPI never fills it the finally block skips LocalFree.
        var outBlob = new DATA_BLOB();
        try
        {
            var ok = CryptProtectData(
                ref inBlob, "POS MP token", ref entBlob,
                IntPtr.Zero, IntPtr.Zero,
                CRYPTPROTECT_UI_FORBIDDEN | CRYPTPROTECT_LOCAL_MACHINE, ref outBlob);
            if (!ok) throw new InvalidOperationException("No se pudo cifrar el token (CryptProtectData falló). Error " + Marshal.GetLastWin32Error());
            // The bytes must be copied out before finally releases the native buffer.
            return FromBlob(outBlob);
        }
        finally
        {
            if (inBlob.pbData != IntPtr.Zero) Marshal.FreeHGlobal(inBlob.pbData);
            if (entBlob.pbData != IntPtr.Zero) Marshal.FreeHGlobal(entBlob.pbData);
            if (outBlob.pbData != IntPtr.Zero) LocalFree(outBlob.pbData);
        }
    }

    public static string Descifrar(byte[] cifrado)
    {
        var inBlob = ToBlob(cifrado);
        var entBlob = ToBlob(Entropy);
        var outBlob = new DATA_BLOB();
        try
        {
            var ok = CryptUnprotectData(
                ref inBlob, IntPtr.Zero, ref entBlob,
                IntPtr.Zero, IntPtr.Zero,
                CRYPTPROTECT_UI_FORBIDDEN, ref outBlob);
            if (!ok) throw new InvalidOperationException("No se pudo descifrar el token (CryptUnprotectData falló). ¿Se configuró en otra máquina? Error " + Marshal.GetLastWin32Error());
            return Encoding.UTF8.GetString(FromBlob(outBlob));
        }
        finally
        {
            if (inBlob.pbData != IntPtr.Zero) Marshal.FreeHGlobal(inBlob.pbData);
            if (entBlob.pbData != IntPtr.Zero) Marshal.FreeHGlobal(entBlob.pbData);
            if (outBlob.pbData != IntPtr.Zero) LocalFree(outBlob.pbData);
        }
    }
}
