/*
 * Abstract base for license validators that holds the Flurl client used to send requests. The
 * parameterless constructor creates a client with no base URL, so requests must use absolute URLs.
 */
using System.Threading.Tasks;
using AcarsLib.Models;
using Flurl.Http;

namespace AcarsLib.Licensing.Validators
{
    public abstract class ILicenseValidator
    {
        protected FlurlClient Client;

        public abstract Task<LicenseData> GetLicense(string key, string domain);
        public ILicenseValidator()
        {
            Client = new FlurlClient((string)null);
        }
        public ILicenseValidator(FlurlClient cli)
        {
            Client = cli;
        }
    }
}
