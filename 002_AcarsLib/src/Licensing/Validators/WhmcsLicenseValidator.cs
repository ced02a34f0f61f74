/*
 * Checks a license against a form endpoint that replies with XML fragments. GetLicense posts the
 * key, domain and a check token as multipart data and maps HTTP failures to LicenseRequestError.
 * ConvertFromXML wraps the reply in a root element and reads status, validdomain and addons;
 * GetValues splits the addon text into dictionaries to set IsPremium. Parse failures and inactive
 * licenses both become InvalidLicenseException. Results are tagged with id 1, the key, the domain
 * and the Whmcs source.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Xml;
using AcarsLib.Errors;
using AcarsLib.Models;
using AcarsLib.Utils;
using Flurl.Http;
using NLog;

namespace AcarsLib.Licensing.Validators
{
    public class WhmcsLicenseValidator : ILicenseValidator
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        public override async Task<LicenseData> GetLicense(string key, string domain)
        {
            var request = Client.Request("https://licensing-host.example/modules/servers/licensing/verify.php");

            IFlurlResponse response;

            try
            {
                response = await request.PostMultipartAsync(mp =>
                {
                    var randomBytes = new byte[4];
                    using (var rng = RandomNumberGenerator.Create())
                    {
                        rng.GetBytes(randomBytes);
                    }
                    // Four random bytes become an unsigned integer that is reduced modulo 9000 and
                    // offset by 1000, giving 1000 to 9999; for example 12345 % 9000 = 3345, plus
                    // 1000 is 4345. The token is the MD5 of that number followed by the key.
                    var number   = 1000 + (int)(BitConverter.ToUInt32(randomBytes, 0) % 9000);
                    var usedHash = Hash.MD5($"{number}{key}");

                    mp.AddString("licensekey", key);
                    mp.AddString("domain", domain);
                    mp.AddString("checktoken", usedHash);
                    mp.AddString("dir", "");
                    mp.AddString("ip", "");
                });
            }
            catch (FlurlHttpException flurlError)
            {
                var error = await RequestError.Create(flurlError);
                throw new LicenseRequestError(error.Content);
            }

            LicenseData license;

            try
            {
                license = ConvertFromXML(await response.GetStringAsync());
                // Id 1 is the same number LicenseService uses as the database id when it saves the
                // license.
                license.Id = 1;
                license.Key = key;
                license.Domain = domain;
                license.SourceService = LicenseSource.Whmcs;
            }
            catch (Exception e)
            {
                throw new InvalidLicenseException(e.Message);
            }

            if (!license.IsActive)
            {
                throw new InvalidLicenseException("Invalid license");
            }

            return license;
        }

        private LicenseData ConvertFromXML(string xml)
        {
            var xmlResult = $"<License xmlns=\"http://schemas.vendor.example\">{xml}</License>";

            var result = new LicenseData();
            var doc     = new XmlDocument();
            // A null XmlResolver stops LoadXml from resolving external resources, such as a DTD
            // referenced by the reply.
            doc.XmlResolver = null;

            doc.LoadXml(xmlResult);
            // If the reply has no status element, the indexer returns null and InnerText throws.
            // GetLicense turns that into InvalidLicenseException.
            result.Status = doc.GetElementsByTagName("status")[0].InnerText;

            var validDomain = doc.GetElementsByTagName("validdomain")?[0]?.InnerText;

            if (validDomain == null)
            {
                // Without validdomain the addons are never read, so IsPremium keeps its default.
                return result;
            }

            result.ValidDomains = validDomain;

            var addonValues = doc.GetElementsByTagName("addons")?[0]?.InnerText;

            if (string.IsNullOrEmpty(addonValues))
            {
                return result;
            }

            var addons = GetValues(addonValues);

            foreach (var addon in addons)
            {
                // An addon dictionary without a name or status key makes the indexer throw
                // KeyNotFoundException, which GetLicense also wraps.
                if (addon["name"] == "ACARS Premium")
                {
                    if (addon["status"] == "Active")
                    {
                        result.IsPremium = true;
                        break;
                    }
                }
            }

            return result;
        }

        public List<Dictionary<string, string>> GetValues(string kvpList)
        {
            var values = new List<Dictionary<string, string>>();

            if (string.IsNullOrEmpty(kvpList))
            {
                return values;
            }

            // Entries are separated by '|', and each entry's fields by ';' as name=value pairs.
            // For example, "name=ACARS Premium;status=Active" gives one dictionary with two keys.
            var items = kvpList.Split('|');

            if (items == null || items.Length == 0)
            {
                return values;
            }

            foreach (var item in items)
            {
                var dict = new Dictionary<string, string>();

                // Split into key/value pairs
                var itemKeys = item.Split(';');

                foreach (var i in itemKeys)
                {
                    var itemKv = i.Split('=');
                    // A pair without '=' throws IndexOutOfRangeException, and a repeated key
                    // throws ArgumentException. With several '=', only the text before the second
                    // one is kept as the value.
                    dict.Add(itemKv[0], itemKv[1]);
                }

                values.Add(dict);
            }

            return values;
        }
    }
}
