/*
 * Declares imports for the Windows HTTP Server API calls that query, set and delete service
 * configuration, with the enums and structs they pass. The structs mirror the native layouts in
 * declared field order, so their fields must not be reordered. Each call returns a Win32 error
 * code as uint, zero on success. HttpInitialize, with config flags, must precede the configuration
 * calls, and HttpTerminate with matching flags follows them.
 */
using System;
using System.Runtime.InteropServices;

namespace PriviTro
{
    #region content

    internal static class NativeMethods
    {
        #region Public Methods

        /// <summary>
        /// With a too small output buffer it returns ERROR_INSUFFICIENT_BUFFER and reports the
        /// needed size in pReturnLength.
        /// </summary>
        [DllImport("httpapi.dll", SetLastError = true)]
        public static extern uint HttpQueryServiceConfiguration(
            IntPtr ServiceIntPtr,
            HTTP_SERVICE_CONFIG_ID ConfigId,
            IntPtr pInputConfigInfo,
            Int32 InputConfigInfoLength,
            IntPtr pOutputConfigInfo,
            Int32 OutputConfigInfoLength,
            [Optional] out Int32 pReturnLength,
            IntPtr pOverlapped);

        /// <summary>
        /// pConfigInformation points to unmanaged memory holding the struct ConfigId selects, with
        /// its byte size.
        /// </summary>
        [DllImport("httpapi.dll", SetLastError = true)]
        public static extern uint HttpSetServiceConfiguration(
            IntPtr ServiceIntPtr,
            HTTP_SERVICE_CONFIG_ID ConfigId,
            IntPtr pConfigInformation,
            int ConfigInformationLength,
            IntPtr pOverlapped);

        [DllImport("httpapi.dll", SetLastError = true)]
        public static extern uint HttpDeleteServiceConfiguration(
            IntPtr ServiceIntPtr,
            HTTP_SERVICE_CONFIG_ID ConfigId,
            IntPtr pConfigInformation,
            int ConfigInformationLength,
            IntPtr pOverlapped);

        [DllImport("httpapi.dll", SetLastError = true)]
        public static extern uint HttpInitialize(HTTPAPI_VERSION Version, UInt32 Flags, IntPtr pReserved);

        [DllImport("httpapi.dll", SetLastError = true)]
        public static extern uint HttpTerminate(UInt32 Flags, IntPtr pReserved);

        #endregion Public Methods
    }

    internal enum HTTP_SERVICE_CONFIG_ID
    {
        /// <summary>
        /// Values must match the native enum numbers, since each selects the record kind and struct
        /// expected.
        /// </summary>
        HttpServiceConfigIPListenList = 0,
        HttpServiceConfigSSLCertInfo = 1,
        HttpServiceConfigUrlAclInfo = 2,
        HttpServiceConfigMax = 3
    }

    internal enum HTTP_SERVICE_CONFIG_QUERY_TYPE
    {
        HttpServiceConfigQueryExact = 0,
        HttpServiceConfigQueryNext = 1,
        HttpServiceConfigQueryMax = 2
    }

    internal struct HTTP_SERVICE_CONFIG_URLACL_QUERY
    {
        #region Public Fields

        public HTTP_SERVICE_CONFIG_QUERY_TYPE QueryDesc;

        /// <summary>
        /// With HttpServiceConfigQueryNext, dwToken indexes the record returned, counted from zero
        /// upward per call.
        /// </summary>
        public HTTP_SERVICE_CONFIG_URLACL_KEY KeyDesc;

        public uint dwToken;

        #endregion Public Fields
    }

    internal struct HTTP_SERVICE_CONFIG_URLACL_SET
    {
        #region Public Fields

        public HTTP_SERVICE_CONFIG_URLACL_KEY KeyDesc;

        public HTTP_SERVICE_CONFIG_URLACL_PARAM ParamDesc;

        #endregion Public Fields
    }

    internal struct HTTPAPI_VERSION
    {
        #region Public Fields

        public ushort HttpApiMajorVersion;

        public ushort HttpApiMinorVersion;

        #endregion Public Fields
    }

    internal struct HTTP_SERVICE_CONFIG_URLACL_KEY
    {
        #region Public Fields

        /// <summary>
        /// Marshalled as a pointer to a UTF-16 string, as the native key expects.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string UrlPrefix;

        #endregion Public Fields
    }

    internal struct HTTP_SERVICE_CONFIG_URLACL_PARAM
    {
        #region Public Fields

        /// <summary>
        /// Security descriptor in SDDL text, marshalled as a wide string.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string StringSecurityDescriptor;

        #endregion Public Fields
    }

    #endregion
}
