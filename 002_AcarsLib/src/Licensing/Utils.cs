/*
 * Provides licensing helpers: reducing a URL to its registrable domain with the public suffix
 * list, and checking a locally held license key. In the key, the last 32 characters are split off.
 * The remaining text, reversed, holds 32 characters followed by Base64-encoded JSON.
 * ValidateLocalLicense returns true when that JSON parses and its comma-separated validdomain list
 * has an entry whose base domain equals that of the given URL.
 */
using System;
using System.Linq;
using System.Text;
using AcarsLib.Utils;
using Nager.PublicSuffix;
using Newtonsoft.Json.Linq;

namespace AcarsLib.Licensing
{
    public static class Utils
    {
        private static string licenseKeySecret = "abc123";

        /// <summary>
        /// The field is static, so the new value applies to all later calls in the process.
        /// </summary>
        public static void SetLicenseKeySecret(string secret)
        {
            licenseKeySecret = secret;
        }

        public static bool ValidateLocalLicense(string licenseKey, string garmevexUrl)
        {
            licenseKey = licenseKey.Replace("\n", "");

            // After newlines are removed, a key shorter than 32 characters makes Substring throw
            // ArgumentOutOfRangeException. The reversed data also needs at least 32 characters for
            // the split below.
            var data = licenseKey.Substring(0, licenseKey.Length - 32);
            var acarsHash = licenseKey.Substring(licenseKey.Length - 32).ToUpper();
            var dataHash = Hash.MD5(data + licenseKeySecret).ToUpper();

            var reversedData = ReverseString(data);
            var reversedDataHash = reversedData.Substring(0, 32).ToUpper();

            // Invalid Base64 throws FormatException here, outside the try. Only a JSON parse
            // failure returns false.
            var reversedJson = Convert.FromBase64String(reversedData.Substring(32));
            var json = Encoding.ASCII.GetString(reversedJson);
            JObject licenseInfo;

            try
            {
                licenseInfo = JObject.Parse(json);
            }
            catch (Exception)
            {
                return false;
            }
            var checkDataHash = Hash.MD5(licenseInfo["checkdate"] + licenseKeySecret).ToUpper();

            var sanitizedUrl = GetBaseDomain(garmevexUrl);

            // A missing validdomain gives an empty array and therefore false. For
            // "a.example.com,b.example.org", each entry is reduced with GetBaseDomain and compared
            // with the URL's base domain.
            var domains = licenseInfo["validdomain"]?.ToString().Split(',') ?? Array.Empty<string>();

            return domains.Any(domain => sanitizedUrl.Equals(GetBaseDomain(domain)));
        }

        public static string GetBaseDomain(string url)
        {
            if ((url == null) || (url.Length == 0))
            {
                return "";
            }

            if (url.StartsWith("https://"))
            {
                url = url.Replace("https://", "");
            }

            if (url.StartsWith("http://"))
            {
                url = url.Replace("http://", "");
            }

            // Avoids tld parsing errors
            if ((url == "https://localhost") || (url == "localhost"))
            {
                return "localhost";
            }

            // The suffix rules are cached in a local file for ten hours. When the cache is no
            // longer valid, BuildAsync downloads the list again, and the call blocks until it
            // completes.
            var cacheProvider = new FileCacheProvider("publicsuffixcache.dat", new TimeSpan(10, 0, 0));
            var ruleProvider = new WebTldRuleProvider("https://publicsuffix.org/list/public_suffix_list.dat", cacheProvider);
            var domainParser = new DomainParser(ruleProvider);

            if (!ruleProvider.CacheProvider.IsCacheValid())
            {
                ruleProvider.BuildAsync().GetAwaiter().GetResult();
            }

            var domain = domainParser.Parse(url);

            // RegistrableDomain drops subdomains; for example "crew.example.co.uk" yields
            // "example.co.uk", because co.uk is a public suffix.
            return domain.RegistrableDomain;
        }

        private static string ReverseString(string s)
        {
            var charArray = new char[s.Length];
            var inc       = 0;

            for (var i = s.Length - 1; i >= 0; i--)
            {
                charArray[inc++] = s[i];
            }

            return new string(charArray);
        }
    }
}
