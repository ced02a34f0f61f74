/*
 * Decides whether a license key is valid for a phpVMS site, using the stored copy when it still
 * matches and asking the license server otherwise. CheckLicenseKey reduces the URL to its
 * registrable domain, rejects blank input and compares the single stored record. On a miss, it
 * calls ValidateRemoteLicense, which posts the key, parses the XML reply through ConvertFromXML,
 * stamps the result and checks its status and domain. Only a successful remote result is saved,
 * overwriting the stored record. Each failure surfaces as an InvalidLicenseException.
 */
using AcarsLib.ApiClient.Serializers;
using AcarsLib.Errors;
using AcarsLib.Interfaces;
using AcarsLib.Lib;
using AcarsLib.Models;
using AcarsLib.Utils;
using NLog;
using System;
using System.Xml;
using AcarsLib.Enums;
using RestSharp;

namespace AcarsLib.Services
{
    public class LicenseService
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static string licenseServer = "https://licensing.example";

        private readonly IDatabaseInterface _database;

        public LicenseService(IDatabaseInterface database)
        {
            _database = database;
        }

        /// <summary>
        /// Check the license key, checking the local copy first, and remote otherwise
        /// </summary>
        public LicenseData CheckLicenseKey(string licenseKey, string phpvmsUrl)
        {
            // The domain is computed before the blank checks, so a null URL throws from
            // GetBaseDomain instead of raising the InvalidLicenseException below.
            var sanitizedUrl = LicenseCheck.GetBaseDomain(phpvmsUrl);

            // IsNullOrWhiteSpace alone already covers the empty-string case.
            if (string.IsNullOrWhiteSpace(licenseKey) || string.IsNullOrEmpty(licenseKey))
            {
                throw new InvalidLicenseException("License key was not found, contact your VA administrator");
            }

            if (string.IsNullOrWhiteSpace(phpvmsUrl) || string.IsNullOrEmpty(phpvmsUrl))
            {
                throw new InvalidLicenseException("phpVMS URL is blank or invalid");
            }

            // check the local version first
            var license = _database.Get<LicenseData>("license", 1);

            // if it's an object and the domains and keys match, return it
            if (license != null && license.Key == licenseKey && license.Domain == sanitizedUrl && !license.IsExpired)
            {
                return license;
            }

            // no license found, check the server
            try
            {
                license = ValidateRemoteLicense(licenseKey, sanitizedUrl);
            }
            catch (InvalidLicenseException ex)
            {
                Logger.Error(ex.Message);
                // "throw;" rethrows the same exception with its stack intact after logging it.
                throw;
            }

            // store it if found
            _database.Save("license", 1, license);
            return license;
        }

        /// <summary>
        /// Validate against the remote server
        /// </summary>
        /// <exception cref="InvalidLicenseException"></exception>
        protected LicenseData ValidateRemoteLicense(string licenseKey, string domain)
        {
            var client = new RestClient(licenseServer);

            var r = new Random();
            // The check token is the MD5 of a random number from 1000 to 9999 followed by the key.
            var checkToken = Hash.MD5($"{r.Next(1000, 10000)}{licenseKey}");
            var request = new RestRequest("/modules/servers/licensing/verify.php", Method.POST);
            request.AddHeader("content-type", "application/x-www-form-urlencoded");
            // The form body carries the key, the registrable domain and the token; dir and ip are
            // sent empty.
            request.AddParameter("application/x-www-form-urlencoded",
                "licensekey=" + licenseKey + "&domain=" + domain + "&dir=&ip=&checktoken=" + checkToken,
                ParameterType.RequestBody);

            var response = client.Execute(request);

            if (!response.IsSuccessful)
            {
                // An unsuccessful response, whether a transport failure or an error status,
                // becomes an InvalidLicenseException carrying RestSharp's error message.
                throw new InvalidLicenseException(response.ErrorMessage);
            }

            // try to convert the XML from the license server
            LicenseData license;
            try
            {
                license = ConvertFromXML(response.Content);
                // Id 1 matches the database slot, and Key and Domain are the values
                // CheckLicenseKey compares on later calls.
                license.Id = 1;
                license.Key = licenseKey;
                license.Domain = domain;
                license.IssueTime = DateTime.Now;
            }
            catch (Exception ex)
            {
                // Any parse failure is turned into an InvalidLicenseException carrying the same
                // message, including the one ConvertFromXML raises for an inactive status.
                throw new InvalidLicenseException(ex.Message);
            }

            // check the status of the license
            if (!license.IsActive)
            {
                // The remote outcome, valid or invalid, is recorded as a tracking event tagged
                // with the airline's domain.
                AppCenterUtil.TrackEvent("License Invalid", "Airline", domain);
                throw new InvalidLicenseException("License not valid");
            }

            // check the domain matches
            if (!license.IsDomainValid)
            {
                AppCenterUtil.TrackEvent("License Invalid", "Airline", domain);
                throw new InvalidLicenseException("Invalid domain");
            }

            AppCenterUtil.TrackEvent("License Valid", "Airline", domain);
            return license;
        }

        private LicenseData ConvertFromXML(string xml)
        {
            // Wrapping the reply in one root element lets a run of sibling elements load as a
            // document. GetElementsByTagName matches on the element name, so the default namespace
            // does not affect the lookups.
            var content = "<License xmlns=\"http://schemas.acars-host.example\">" + xml + "</License>";
            var license = new LicenseData();
            var doc = new XmlDocument();
            // A null resolver stops LoadXml from fetching external DTDs or entities named in the
            // reply.
            doc.XmlResolver = null;
            doc.LoadXml(content);

            // A reply with no status element throws here, and the caller turns that into an
            // InvalidLicenseException.
            license.Status = doc.GetElementsByTagName("status")[0].InnerText;
            if (!license.IsActive)
            {
                string message;
                // The server's text is used only when there is exactly one message element.
                // Otherwise the status picks a fixed text, so a status of "Expired" with no
                // message gives "The license is expired".
                if (doc.GetElementsByTagName("message").Count == 1)
                {
                    message = doc.GetElementsByTagName("message")[0].InnerText;
                }
                else
                {
                    switch (license.Status)
                    {
                        case "Invalid":
                            message = "The license is invalid";
                            break;
                        case "Expired":
                            message = "The license is expired";
                            break;
                        case "Suspended":
                            message = "The license is suspended";
                            break;
                        default:
                            message = "Invalid License";
                            break;
                    }
                }

                throw new InvalidLicenseException(message);
            }
            // Only the first validdomain element is read; if there is none, this throws and the
            // caller turns it into an InvalidLicenseException.
            license.ValidDomains = doc.GetElementsByTagName("validdomain")[0].InnerText;
            return license;
        }
    }
}
