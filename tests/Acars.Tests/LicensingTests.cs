/*
 * Checks LicenseService's refusal of an empty key, a blank URL, an expired licence and a domain
 * outside ValidDomains, and checks the base-domain extraction in AcarsLib.Licensing.Utils.
 */
using AcarsLib.Errors;
using AcarsLib.Licensing;
using AcarsLib.Models;
using Xunit;

namespace Acars.Tests;

public class LicensingTests
{
    [Fact]
    public async Task CheckLicenseKeyRefusesAnEmptyKeyOrUrl()
    {
        var service = new LicenseService(null);

        var noKey = await Assert.ThrowsAsync<InvalidLicenseException>(
            () => service.CheckLicenseKey("", "https://va.example.com"));
        Assert.Contains("License key was not found", noKey.Message);

        // A URL of only a space counts as blank.
        var noUrl = await Assert.ThrowsAsync<InvalidLicenseException>(() => service.CheckLicenseKey("key", " "));
        Assert.Contains("URL is blank", noUrl.Message);
    }

    [Fact]
    public void CheckLicenseValidationRefusesAnInactiveOrForeignLicence()
    {
        var service = new LicenseService(null);

        var expired = Assert.Throws<InvalidLicenseException>(() => service.CheckLicenseValidation(
            new LicenseData { Status = "Expired", Domain = "example.com", ValidDomains = "example.com" }));
        Assert.Equal("The license is expired", expired.Message);

        // Active, but Domain is not in ValidDomains, so it is refused; the message is not checked.
        Assert.Throws<InvalidLicenseException>(() => service.CheckLicenseValidation(
            new LicenseData { Status = "Active", Domain = "other.com", ValidDomains = "example.com" }));

        // Passes when no exception is thrown.
        service.CheckLicenseValidation(
            new LicenseData { Status = "Active", Domain = "example.com", ValidDomains = "example.com" });
    }

    [Theory]
    [InlineData("https://crew.va.example.co.uk/", "example.co.uk")]
    [InlineData("http://www.va.example.com", "example.com")]
    [InlineData("http://localhost", "localhost")]
    [InlineData("http://127.0.0.1:8080", "127.0.0.1")]
    public void GetBaseDomainGivesTheRegistrableDomain(string url, string expected)
    {
        Assert.Equal(expected, AcarsLib.Licensing.Utils.GetBaseDomain(url));
    }
}
