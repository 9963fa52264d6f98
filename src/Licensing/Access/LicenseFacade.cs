/*
 * Passes callers the license state from LicenseProvider, either as the whole state object or as
 * just its status code.
 */
using LicenseContext;
using LicenseModels;
using Licensing2;

namespace Licensing.Access {
    internal static class LicenseFacade {
        public static LicenseState GetInstance()
        {
            return LicenseProvider.GetLicenseState();
        }

        public static LicenseStatusCode LicenseStatus
        {
            get { return LicenseProvider.GetLicenseState().LicenseStatus; }
        }
    }
}
