/*
 * Checks a license key offline and reduces URLs to their registrable domain. A key is a text part
 * followed by 32 characters, which must equal the upper-case MD5 of that text plus the secret.
 * Reversed, the text part starts with 32 characters that must equal the MD5 of the license's
 * checkdate plus the secret, followed by base64-encoded JSON. The license holds only if both
 * hashes match and a comma-separated validdomain entry has the same registrable domain as the site
 * URL. SetLicenseKeySecret changes the secret used by every later check.
 */
using Nager.PublicSuffix;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Linq;

namespace AcarsLib.Lib
{
    public static class LicenseCheck
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static string licenseServer = "https://licensing.example";
        private static string licenseKeySecret = "<license-key-secret>";

        public static void SetLicenseKeySecret(string secret)
        {
            licenseKeySecret = secret;
        }

        public static bool ValidateLocalLicense(string licenseKey, string phpvmsUrl)
        {
            // Newlines are removed so a key pasted across lines reads as one string. A key shorter
            // than 32 characters makes Substring throw.
            licenseKey = licenseKey.Replace("\n", "");

            var base64String = licenseKey.Substring(0, licenseKey.Length - 32);
            var randomStr = licenseKey.Substring(licenseKey.Length - 32).ToUpper();
            var md5Hash = Utils.Hash.MD5(base64String + licenseKeySecret).ToUpper();
            // Ordinal comparison of two upper-cased strings, so the hash tail matches regardless
            // of the case it was typed in.
            if (!string.Equals(md5Hash, randomStr, StringComparison.Ordinal))
            {
                return false;
            }

            var reversebase64 = ReverseString(base64String);
            var tmpStr = reversebase64.Substring(0, 32).ToUpper();
            // Only JSON parsing is guarded below, so text that is not valid base64 throws
            // FormatException here instead of returning false.
            var bBase64 = Convert.FromBase64String(reversebase64.Substring(32));
            var jsonString = System.Text.Encoding.ASCII.GetString(bBase64);

            JObject license;
            try
            {
                license = JObject.Parse(jsonString);
            }
            catch (Exception)
            {
                return false;
            }

            var checkDate = license["checkdate"]?.ToString();
            // A missing checkdate gives null, which concatenation treats as empty, so the hash is
            // then taken of the secret alone.
            var tmpKey = Utils.Hash.MD5(checkDate + licenseKeySecret).ToUpper();
            if (!string.Equals(tmpKey, tmpStr, StringComparison.Ordinal))
            {
                return false;
            }

            var sanitizedUrl = GetBaseDomain(phpvmsUrl);
            // Matching is by registrable domain, so a site on a subdomain matches an entry naming
            // its parent domain. A missing validdomain field throws here.
            var isValid = license["validdomain"].ToString().Split(',')
                .Any(domain => sanitizedUrl.Equals(GetBaseDomain(domain)));

            return isValid;
        }

        /// <summary>
        /// Strips an http or https prefix, loads the public suffix rules and returns the
        /// registrable part of the host. Each call builds a new parser over a file cache that
        /// counts as valid for ten hours.
        /// </summary>
        public static string GetBaseDomain(string url)
        {
            if (url.StartsWith("https://"))
            {
                url = url.Replace("https://", "");
            }

            if (url.StartsWith("http://"))
            {
                url = url.Replace("http://", "");
            }

            var cacheProvider = new FileCacheProvider("publicsuffixcache.dat", new TimeSpan(10, 0, 0));
            var ruleProvider =
                new WebTldRuleProvider("https://publicsuffix.org/list/public_suffix_list.dat", cacheProvider);
            var domainParser = new DomainParser(ruleProvider);

            if (ruleProvider.CacheProvider.IsCacheValid() == false)
            {
                // Blocks on the asynchronous rule download whenever the cached list is missing or
                // older than ten hours.
                ruleProvider.BuildAsync().GetAwaiter().GetResult();
            }

            var fallBack = domainParser.Get(url);

            return fallBack.RegistrableDomain;
        }


        /// <summary>
        /// Builds the mirror image of s: index i goes to position len - i, so "abc" becomes "cba".
        /// </summary>
        private static string ReverseString(string s)
        {
            var charArray = new char[s.Length];
            var len = s.Length - 1;
            for (var i = len; i >= 0; i--)
            {
                charArray[len - i] = s[i];
            }

            return new string(charArray);
        }
    }
}
