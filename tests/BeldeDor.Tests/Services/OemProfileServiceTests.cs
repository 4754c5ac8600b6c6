/*
 * Tests how the service reads the OEM profile kept beside the test assembly. The test overwrites
 * that file, builds the service, and then puts back both its text and its write time, so later
 * tests see the file unchanged.
 */
using beldedor.Services;
using Xunit;

namespace BeldeDor.Tests.Services;

/// <summary>Loading the OEM profile beside the program.</summary>
public class OemProfileServiceTests
{
    [Fact]
    public void A_profile_with_null_branding_falls_back_to_the_default_and_is_not_custom()
    {
        var profile = Path.Combine(AppContext.BaseDirectory, "oem_profile.json");
        var original = File.ReadAllText(profile);
        var stamp = File.GetLastWriteTimeUtc(profile);
        // Branding is null but the language is valid. The service is expected to ignore the
        // profile as a whole, so even "en" must not be used.
        File.WriteAllText(profile, """{ "language": "en", "branding": null }""");
        try
        {
            var oem = new OemProfileService();
            Assert.NotEqual("en", oem.Language);
            Assert.False(oem.IsCustomProfile);
        }
        finally
        {
            File.WriteAllText(profile, original);
            File.SetLastWriteTimeUtc(profile, stamp);
        }
    }
}
