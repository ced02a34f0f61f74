/*
 * Checks a license against a remote JSON API. It posts the key and domain as a LicenseRequest and
 * turns HTTP failures into LicenseRequestError carrying the response content. The returned
 * LicenseData is tagged with id 0, the requested domain and the Vacentral source. A license whose
 * IsActive is false is rejected with InvalidLicenseException.
 */
using System.Net.Http;
using System.Threading.Tasks;
using AcarsLib.Errors;
using AcarsLib.Models;
using Flurl.Http;
using Newtonsoft.Json;
using NLog;
// ReSharper disable InconsistentNaming

namespace AcarsLib.Licensing.Validators
{
    internal class LicenseRequest
    {
        [JsonProperty("key")]
        public string Key { get; set; }
        [JsonProperty("domain")]
        public string Domain { get; set; }
    }

    public class ApiLicenseValidator : ILicenseValidator
    {
        public override async Task<LicenseData> GetLicense(string key, string domain)
        {
            var request = Client.Request("https://api.licensing.example/api/acars");

            IFlurlResponse response;

            try
            {
                // ResponseContentRead makes the await finish only after the body is buffered, so
                // the later JSON read has the full content.
                response = await request.PostJsonAsync(new LicenseRequest() { Domain = domain, Key = key }, default, HttpCompletionOption.ResponseContentRead);
            }
            catch (FlurlHttpException flurlError)
            {
                var error = await RequestError.Create(flurlError);
                throw new LicenseRequestError(error.Content);
            }

            var license = await response.GetJsonAsync<LicenseData>();

            license.Id  = 0;
            license.Domain = domain;
            license.SourceService = LicenseSource.Vacentral;

            if (!license.IsActive)
            {
                throw new InvalidLicenseException("Invalid license");
            }

            return license;
        }
    }
}
