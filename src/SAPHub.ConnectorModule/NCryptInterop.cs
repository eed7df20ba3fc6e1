/*
 * Declares the ncrypt.dll key-storage calls that open a storage provider, import a key blob,
 * encrypt with the imported key and free native objects. The calls chain through their handles:
 * NCryptOpenStorageProvider yields a SafeProviderHandle that NCryptImportKey takes, and the
 * SafeKeyHandle it returns feeds NCryptEncrypt. Both wrappers free their object through
 * NCryptFreeObject when disposed or finalized.
 */
using Garrodex.Commerce.Clients.Licensing;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

internal static class NCryptInterop
{
    [System.Runtime.InteropServices.DllImport("ncrypt.dll", EntryPoint = "NCryptFreeObject")]
    public static extern uint NCryptFreeObject(IntPtr hObject);
    
    /// <summary>
    /// CharSet.Unicode marshals the blob type string as UTF-16. Only a pointer to pbData crosses to
    /// native code, so cbData must give the number of bytes to read.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("ncrypt.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, EntryPoint = "NCryptImportKey")]
    public static extern uint NCryptImportKey(SafeProviderHandle hProvider, System.IntPtr hImportKey, string pszBlobType, System.IntPtr pParameterList, out SafeKeyHandle phKey, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)] byte[] pbData, int cbData, uint dwFlags);
    
    [System.Runtime.InteropServices.DllImport("ncrypt.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, EntryPoint = "NCryptOpenStorageProvider")]
    public static extern uint NCryptOpenStorageProvider(out SafeProviderHandle phProvider, string pszProviderName, uint dwFlags);    
    
    /// <summary>
    /// pcbResult reports the bytes actually written, which can be fewer than cbOutput.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("ncrypt.dll", EntryPoint = "NCryptEncrypt")]
    public static extern uint NCryptEncrypt(SafeKeyHandle hKey, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)] byte[] pbInput, int cbInput, System.IntPtr pPaddingInfo, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)] byte[] pbOutput, int cbOutput, out int pcbResult, int dwFlags);

    /// <summary>
    /// Zero is the only success status. Any other value is thrown with its decimal number as the
    /// message.
    /// </summary>
    public static void ThrowIfFailed(uint status)
    {
        if (status != 0)
            throw new System.InvalidOperationException(status.ToString());
    }
    
    [System.Security.SecurityCritical]
    public sealed class SafeProviderHandle: Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid
    {
        public SafeProviderHandle() : base(true)
        {
        }
        
        /// <summary>
        /// Only zero counts as invalid here, unlike the base rule, so a handle of -1 is treated as
        /// live and would be passed to ReleaseHandle.
        /// </summary>
        public override System.Boolean IsInvalid => base.handle == System.IntPtr.Zero;
        
        protected override System.Boolean ReleaseHandle() => NCryptInterop.NCryptFreeObject(handle) == 0;
    }

    [System.Security.SecurityCritical]
    public sealed class SafeKeyHandle: Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid
    {
        public SafeKeyHandle() : base(true)
        {
        }
        
        public override System.Boolean IsInvalid => base.handle == System.IntPtr.Zero;
        
        protected override System.Boolean ReleaseHandle() => NCryptInterop.NCryptFreeObject(handle) == 0;
    }

    public struct KeyBlobHeader
    {
        public uint Size;
        public int Algorithm;
        public int Flags;
        public int Reserved;
        public int Length;
        public int Offset;
    }
}
