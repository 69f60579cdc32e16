/*
 * Converts secret strings to tagged stored strings and back. Protect returns "" for empty input.
 * Off Windows it returns "b64:" plus base64 of the UTF-8 bytes; on Windows it returns "dpapi:"
 * plus base64 of the CryptProtectData output. Unprotect chooses its path by that prefix. Run
 * performs the native call in both directions, copying the input into unmanaged memory and
 * releasing both buffers afterwards. Every failure path ends in "" rather than an exception.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace IaxTest;

// DPAPI scoped to the current Windows user. Elsewhere secrets are only base64-encoded.
public static class Dpapi
{
    /// <summary>
    /// This flag forbids DPAPI from showing any prompt. If one were needed, the call fails instead
    /// and Run returns null.
    /// </summary>
    const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;

    [StructLayout(LayoutKind.Sequential)]
    struct DATA_BLOB { public int cbData; public IntPtr pbData; }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CryptProtectData(ref DATA_BLOB pDataIn, string szDataDescr,
        IntPtr pOptionalEntropy, IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, ref DATA_BLOB pDataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CryptUnprotectData(ref DATA_BLOB pDataIn, IntPtr ppszDataDescr,
        IntPtr pOptionalEntropy, IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, ref DATA_BLOB pDataOut);

    [DllImport("kernel32.dll")] static extern IntPtr LocalFree(IntPtr h);

    public static string Protect(string plain)
    {
        if (plain.Length == 0) return "";
        var bytes = Encoding.UTF8.GetBytes(plain);
        if (!OperatingSystem.IsWindows()) return "b64:" + Convert.ToBase64String(bytes);
        var outBytes = Run(bytes, protect: true);
        // When the native call fails, the stored value is "", so the secret is dropped rather than
        // kept in plain text.
        return outBytes is null ? "" : "dpapi:" + Convert.ToBase64String(outBytes);
    }

    public static string Unprotect(string stored)
    {
        try
        {
            // A string with no known prefix, such as "" or "(set)", falls through to "". So does a
            // "dpapi:" value read off Windows. Malformed base64 throws FormatException, which the
            // catch turns into "".
            if (stored.StartsWith("b64:")) return Encoding.UTF8.GetString(Convert.FromBase64String(stored[4..]));
            if (stored.StartsWith("dpapi:") && OperatingSystem.IsWindows())
            {
                var outBytes = Run(Convert.FromBase64String(stored[6..]), protect: false);
                return outBytes is null ? "" : Encoding.UTF8.GetString(outBytes);
            }
        }
        catch { }
        return "";
    }

    static byte[]? Run(byte[] input, bool protect)
    {
        // The input buffer comes from AllocHGlobal and must be released with FreeHGlobal. The
        // output buffer is allocated by crypt32 and must be released with LocalFree, as the
        // finally block does.
        var inBlob = new DATA_BLOB { cbData = input.Length, pbData = Marshal.AllocHGlobal(input.Length) };
        var outBlob = new DATA_BLOB();
        try
        {
            Marshal.Copy(input, 0, inBlob.pbData, input.Length);
            const int flags = CRYPTPROTECT_UI_FORBIDDEN;
            // Only the protect call passes a description string. The unprotect call passes a null
            // pointer, so no description is handed back to free.
            if (!(protect
                    ? CryptProtectData(ref inBlob, "AllStar Desktop node secret", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, flags, ref outBlob)
                    : CryptUnprotectData(ref inBlob, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, flags, ref outBlob)))
                return null;
            // The result is copied into a managed array before the finally block frees the native
            // output.
            var result = new byte[outBlob.cbData];
            Marshal.Copy(outBlob.pbData, result, 0, outBlob.cbData);
            return result;
        }
        finally
        {
            Marshal.FreeHGlobal(inBlob.pbData);
            // pbData stays zero when the call failed, so LocalFree runs only on output that
            // crypt32 actually filled.
            if (outBlob.pbData != IntPtr.Zero) LocalFree(outBlob.pbData);
        }
    }
}
