// Stand-in for the licence server API of Zalnonor.Licensing.v1_0, which cannot be reached from
// here: every request is refused.
using System;

namespace Zalnonor.Licensing.v1_0.Api
{
    using Zalnonor.Licensing.v1_0.Api.Model;

    public class DnnCachingProviderApiRequestHelper : IDisposable
    {
        const string Refused = "The licence server refused the request: no licence server is available.";

        public TrialLicenseResponse requestTrialLicense(string apiKey, string email, string apiPassword, string portalAlias, string installationId)
        {
            return new TrialLicenseResponse { success = false, errorMessage = Refused };
        }

        public ActivateLicenseResponse activateLicense(string licenseXml, string installationId)
        {
            return new ActivateLicenseResponse { success = false, errorMessage = Refused };
        }

        public void Dispose()
        {
        }
    }
}

namespace Zalnonor.Licensing.v1_0.Api.Model
{
    public class TrialLicenseResponse
    {
        public bool success;
        public string licenseXml;
        public string errorLogEntryId;
        public string errorMessage;
    }

    public class ActivateLicenseResponse
    {
        public bool success;
        public string licenseXml;
        public string errorMessage;
    }
}
