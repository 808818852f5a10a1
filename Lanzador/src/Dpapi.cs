using System;
using System.Runtime.InteropServices;
using System.ComponentModel;

internal static class Dpapi
{
    private struct DATA_BLOB
    {
        public int cbData;
        public IntPtr pbData;
    }

    private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;
    private const int CRYPTPROTECT_LOCAL_MACHINE = 0x4;

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(
        ref DATA_BLOB pDataIn, IntPtr ppszDataDescr, ref DATA_BLOB pOptionalEntropy,
        IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, out DATA_BLOB pDataOut);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr hMem);

    public static byte[] Desproteger(byte[] datos, byte[] entropia)
    {
        DATA_BLOB entrada = default, ent = default, salida = default;
        try
        {
            CopiarA(ref entrada, datos);
            CopiarA(ref ent, entropia);
            int flags = CRYPTPROTECT_UI_FORBIDDEN | CRYPTPROTECT_LOCAL_MACHINE;
            bool ok = CryptUnprotectData(ref entrada, IntPtr.Zero, ref ent, IntPtr.Zero, IntPtr.Zero, flags, out salida);
            if (!ok) throw new Win32Exception(Marshal.GetLastWin32Error(), "CryptUnprotectData fallo");
            byte[] r = new byte[salida.cbData];
            Marshal.Copy(salida.pbData, r, 0, salida.cbData);
            return r;
        }
        finally
        {
            if (entrada.pbData != IntPtr.Zero) Marshal.FreeHGlobal(entrada.pbData);
            if (ent.pbData != IntPtr.Zero) Marshal.FreeHGlobal(ent.pbData);
            if (salida.pbData != IntPtr.Zero) LocalFree(salida.pbData);
        }
    }

    private static void CopiarA(ref DATA_BLOB blob, byte[] datos)
    {
        blob.cbData = datos.Length;
        blob.pbData = Marshal.AllocHGlobal(datos.Length == 0 ? 1 : datos.Length);
        if (datos.Length != 0) Marshal.Copy(datos, 0, blob.pbData, datos.Length);
    }
}
