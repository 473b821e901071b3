/*
 * Declares the native COM security call from ole32.dll, with enumerations for its authentication
 * level, impersonation level and capability arguments.
 */
using System;
using System.Runtime.InteropServices;

namespace Ixledor.UPnp
{
    public class Win32
    {

        public enum RpcAuthnLevel
        {
            Default = 0,
            None = 1,
            Connect = 2,
            Call = 3,
            Pkt = 4,
            PktIntegrity = 5,
            PktPrivacy = 6
        }

        public enum RpcImpLevel
        {
            Default = 0,
            Anonymous = 1,
            Identify = 2,
            Impersonate = 3,
            Delegate = 4
        }

        /// <summary>
        /// Each value is a bit flag and can be combined with |; Default is 0x800.
        /// </summary>
        public enum EoAuthnCap
        {
            None = 0,
            MutualAuth = 0x1,
            StaticCloaking = 0x20,
            DynamicCloaking = 0x40,
            AnyAuthority = 0x80,
            MakeFullSIC = 0x100,
            Default = 0x800,
            SecureRefs = 0x2,
            AccessControl = 0x4,
            AppID = 0x8,
            Dynamic = 0x10,
            RequireFullSIC = 0x200,
            AutoImpersonate = 0x400,
            NoCustomMarshal = 0x2000,
            DisableAAA = 0x1000
        }

        /// <summary>
        /// Returns an HRESULT as an int, where 0 means success. COM accepts this call once per
        /// process, before any interface is marshaled.
        /// </summary>
        [DllImport("ole32.dll")]
        public static extern int CoInitializeSecurity(
            IntPtr pVoid,
            int cAuthSvc,
            IntPtr asAuthSvc,
            IntPtr pReserved1,
            RpcAuthnLevel level,
            RpcImpLevel impers,
            IntPtr pAuthList,
            EoAuthnCap dwCapabilities,
            IntPtr pReserved3);

    }
}
