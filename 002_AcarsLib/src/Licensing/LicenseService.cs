/*
 * Validates a license key for a site through a chain of sources. It tries the API validator first
 * and, if that fails with LicenseRequestError, the second validator. If both fail, it falls back
 * to the license saved in the database under id 1, provided its key matches. A license obtained
 * online is checked by CheckLicenseValidation, tracked as an App Center event, stamped with the
 * current time and saved back, so each successful online check refreshes the stored copy.
 */
using System;
using System.Threading.Tasks;
using AcarsLib.Errors;
using AcarsLib.Interfaces;
using AcarsLib.Models;
using AcarsLib.Lib;
using AcarsLib.Licensing.Validators;
using NLog;

namespace AcarsLib.Licensing
{
    public class LicenseService
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private readonly IDatabaseInterface _database;

        public LicenseService(IDatabaseInterface database)
        {
            _database = database;
        }

        public async Task<LicenseData> CheckLicenseKey(string licenseKey, string garmevexUrl)
        {
            var domain = Utils.GetBaseDomain(garmevexUrl);

            if ((string.IsNullOrWhiteSpace(licenseKey)) || (string.IsNullOrEmpty(licenseKey)))
            {
                throw new InvalidLicenseException("License key was not found, contact your VA administrator");
            }

            if ((string.IsNullOrWhiteSpace(garmevexUrl)) || (string.IsNullOrEmpty(garmevexUrl)))
            {
                throw new InvalidLicenseException("garmeVex URL is blank or invalid");
            }

            LicenseData license;

            try
            {
                // Only LicenseRequestError moves on to the fallback. An InvalidLicenseException
                // from a validator, such as for an inactive license, reaches the caller directly.
                license = await new ApiLicenseValidator().GetLicense(licenseKey, domain);
            }
            catch (LicenseRequestError e)
            {
                Log.Error($"Primary validation failed, trying fallback; ${e.Message}");

                try
                {
                    license = await new WhmcsLicenseValidator().GetLicense(licenseKey, domain);
                }
                catch (LicenseRequestError e2)
                {
                    Log.Error($"Secondary validation failed ${e2.Message}");

                    var fallbackLicense = _database.Get<LicenseData>("license", 1);
                    // The stored copy is used only when its key is the same. It is returned
                    // without CheckLicenseValidation or a new IssueTime; otherwise the second
                    // validator's LicenseRequestError is rethrown.
                    if ((fallbackLicense != null) && (fallbackLicense.Key == licenseKey))
                    {
                        return fallbackLicense;
                    }

                    throw;
                }
            }

            CheckLicenseValidation(license);
            
            if (license.IsPremium)
            {
                Log.Info("Premium license found");
            }

            AppCenterUtil.TrackEvent("License Valid", "Airline", domain);

            // IssueTime records when this online check succeeded, just before the record with id 1
            // is overwritten.
            license.IssueTime = DateTime.Now;
            _database.Save("license", 1, license);

            return license;
        }

        public void CheckLicenseValidation(LicenseData license)
        {
            if (!license.IsValid)
            {
                // Status picks the message; for example "Expired" gives "The license is expired".
                // Any other status, including null, gives "Invalid License".
                var errorStr = license.Status switch
                {
                    "Invalid"   => "The license is invalid",
                    "Expired"   => "The license is expired",
                    "Suspended" => "The license is suspended",
                    _           => "Invalid License"
                };
                
                throw new InvalidLicenseException(errorStr);
            }
        }
    }
}
