/*
 * Declares the Netapi32 calls for finding a domain controller. DsGetDcName returns a Win32 error
 * code, zero on success, and on success hands back a pointer to a native buffer. The caller reads
 * that buffer as DOMAIN_CONTROLLER_INFO, then gives the pointer to NetApiBufferFree.
 */
using System;
using System.Runtime.InteropServices;

namespace ZalveDex
{
    /// <summary>
    /// Netapi32's domain controller locator.
    /// </summary>
    public static class DcHelper
    {
        /// <summary>
        /// The values are bits to be combined with |; the Return values choose how names come back,
        /// and the Is values say how DomainName is written.
        /// </summary>
        [Flags]
        public enum DSGETDCNAME_FLAGS : uint
        {
            DS_FORCE_REDISCOVERY = 0x00000001,
            DS_DIRECTORY_SERVICE_REQUIRED = 0x00000010,
            DS_DIRECTORY_SERVICE_PREFERRED = 0x00000020,
            DS_GC_SERVER_REQUIRED = 0x00000040,
            DS_PDC_REQUIRED = 0x00000080,
            DS_BACKGROUND_ONLY = 0x00000100,
            DS_IP_REQUIRED = 0x00000200,
            DS_KDC_REQUIRED = 0x00000400,
            DS_TIMESERV_REQUIRED = 0x00000800,
            DS_WRITABLE_REQUIRED = 0x00001000,
            DS_GOOD_TIMESERV_PREFERRED = 0x00002000,
            DS_AVOID_SELF = 0x00004000,
            DS_ONLY_LDAP_NEEDED = 0x00008000,
            DS_IS_FLAT_NAME = 0x00010000,
            DS_IS_DNS_NAME = 0x00020000,
            DS_RETURN_DNS_NAME = 0x40000000,
            DS_RETURN_FLAT_NAME = 0x80000000
        }

        // DomainGuid is a GUID pointer; the agent always passes 0 (no GUID).
        [DllImport("Netapi32.dll", CharSet = CharSet.Auto)]
        public static extern int DsGetDcName(string ComputerName, string DomainName, int DomainGuid, string SiteName, DSGETDCNAME_FLAGS Flags, out IntPtr pDOMAIN_CONTROLLER_INFO);

        /// <summary>
        /// Frees the buffer from DsGetDcName. Read the struct with Marshal.PtrToStructure first,
        /// because its strings are copied from that buffer.
        /// </summary>
        [DllImport("Netapi32.dll")]
        public static extern int NetApiBufferFree(IntPtr Buffer);
    }

    /// <summary>
    /// The sequential layout mirrors the native struct. CharSet.Auto makes its strings Unicode on
    /// Windows NT, matching the Unicode DsGetDcName that the import then binds.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct DOMAIN_CONTROLLER_INFO
    {
        public string DomainControllerName;
        public string DomainControllerAddress;
        /// <summary>
        /// Says whether DomainControllerAddress is an IP or a NetBIOS address.
        /// </summary>
        public uint DomainControllerAddressType;
        public Guid DomainGuid;
        public string DomainName;
        public string DnsForestName;
        public uint Flags;
        public string DcSiteName;
        public string ClientSiteName;
    }
}
