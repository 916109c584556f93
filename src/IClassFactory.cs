/*
 * Binds the standard COM class factory interface by its well-known IID.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace PriviTro
{
    [ComImport]
    [Guid("00000001-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IClassFactory
    {
        /// <summary>
        /// PreserveSig hands back the raw HRESULT as int instead of throwing, so callers must test
        /// it.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int CreateInstance(
            IntPtr pUnkOuter,
            ref Guid riid,
            out IntPtr ppvObject);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int LockServer(bool fLock);
    }
}
