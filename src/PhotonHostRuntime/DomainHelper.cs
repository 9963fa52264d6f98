/*
 * Lists the application domains of the current process by asking the runtime's COM host to
 * enumerate them, and gates first use of the class on a license check. LoadedDomains opens an
 * enumeration, takes domains one at a time until the host returns null, then closes the
 * enumeration and releases the COM object, returning a new array on each read. The static
 * constructor runs first, comparing a salted hash of a type's public key token with a stored value
 * and then validating the license for that type.
 */
using MetadataResolver;
using LicenseStrings;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace PhotonHostRuntime
{
    [LicenseProvider(typeof(Licensing3.LicenseKeyProvider))]
    public static partial class DomainHelper
    {
        public static AppDomain[] LoadedDomains
        {
            get
            {
                var list = new List<AppDomain>();
                // Creating the COM class and casting it queries for the enumerator interface, and
                // each read of the property builds and releases its own instance.
                IAppDomainEnumerator appDomainEnumerator = (IAppDomainEnumerator)new CorRuntimeHost();
                try
                {
                    IntPtr enumPtr = IntPtr.Zero;
                    appDomainEnumerator.StartDomainEnumeration(out enumPtr);
                    try
                    {
                        Object domainObj = null;
                        appDomainEnumerator.NextDomain(enumPtr, ref domainObj);
                        while (domainObj != null)
                        {
                            var domain = (AppDomain)domainObj;
                            list.Add(domain);
                            // Cleared before each call so the loop ends when NextDomain hands back
                            // null, rather than taking the previous domain again.
                            domainObj = null;
                            appDomainEnumerator.NextDomain(enumPtr, ref domainObj);
                        }
                    }
                    finally
                    {
                        // Runs even if a cast or add throws, so the enumeration handle is closed
                        // before the COM object is released.
                        appDomainEnumerator.CloseDomainEnumeration(enumPtr);
                    }
                }
                finally
                {
                    Marshal.ReleaseComObject(appDomainEnumerator);
                }
                return list.ToArray();
            }
        }

        static DomainHelper()
        {
            Type licensedType = Type.GetTypeFromHandle(ModuleHandles.ResolveTypeHandle(33554434));
            string tokenText = Convert.ToBase64String(licensedType.Assembly.GetName().GetPublicKeyToken());
            if (LicenseHelpers.ComputeSaltedHash(tokenText, "ekyJC9QUy") != "xU0OESBPf8Nf9MaAZdzw66RJiIimgCTKgiJ6LnSfCgY=")
            {
                // On a hash mismatch this loops without end, so the static constructor never
                // finishes and the class cannot be used.
                while (true)
                {
                    LicenseHelpers.OnTamperDetected();
                }
            }
            LicenseManager.Validate(Type.GetTypeFromHandle(ModuleHandles.ResolveTypeHandle(33554434)));
        }

        /// <summary>
        /// The COM class of the runtime host, which implements the domain enumeration.
        /// </summary>
        [ComImport, Guid("CB2F6723-AB3A-11D2-9C40-00C04FA30A3E")]
        private class CorRuntimeHost
        {
        }

        [ComImport, Guid("CB2F6722-AB3A-11D2-9C40-00C04FA30A3E"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IAppDomainEnumerator
        {
            /// <summary>
            /// The placeholder methods hold vtable slots so that StartDomainEnumeration, NextDomain
            /// and CloseDomainEnumeration sit where the COM object expects them, and adding,
            /// removing or reordering any entry shifts every later call to the wrong slot.
            /// </summary>
            void ReservedMethod1();
            void ReservedMethod2();
            void ReservedMethod3();
            void ReservedMethod4();
            void ReservedMethod5();
            void ReservedMethod6();
            void ReservedMethod7();
            void ReservedMethod8();
            void ReservedMethod9();
            void ReservedMethod10();
            void ReservedMethod11();
            void StartDomainEnumeration(out IntPtr enumHandle);
            void NextDomain(IntPtr enumHandle, [MarshalAs(UnmanagedType.IUnknown)] ref object appDomain);
            void CloseDomainEnumeration(IntPtr enumHandle);
            void ReservedMethod12();
            void ReservedMethod13();
            void ReservedMethod14();
            void ReservedMethod15();
            void ReservedMethod16();
        }
    }
}
