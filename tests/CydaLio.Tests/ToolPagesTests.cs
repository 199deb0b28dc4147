using CydaLio.Services;
using CydaLio.Views;
using Xunit;

namespace CydaLio.Tests;

public class ToolRulesTests
{
    [Fact]
    public void WlanProfiles_TakesNamesBelowTheUnderlineOnce()
    {
        // The second interface repeats "Nha Tro" and must not add it twice. The "<None>" line
        // under the group-policy heading is not a profile. A name that contains " : " keeps
        // everything after the first separator.
        var netsh = new[]
        {
            "Profiles on interface Wi-Fi:",
            "Group policy profiles (read only)",
            "---------------------------------",
            "    <None>",
            "User profiles",
            "-------------",
            "    All User Profile     : Nha Tro",
            "    All User Profile     : Cafe : Tang 2",
            "Profiles on interface Wi-Fi 2:",
            "User profiles",
            "-------------",
            "    All User Profile     : Nha Tro",
        };
        Assert.Equal(new[] { "Nha Tro", "Cafe : Tang 2" }, ToolRules.WlanProfiles(netsh));
        // With no wireless interface there is no underline, so nothing is taken and the result is
        // empty.
        Assert.Empty(ToolRules.WlanProfiles(new[] { "There is no wireless interface on the system." }));
    }

    [Theory]
    [InlineData(null, "1909", 18363, "Windows 10", "1909")]
    [InlineData(" ", "", 19045, "Windows 10", "")]
    [InlineData("21H2", "2009", 22000, "Windows 11", "21H2")]
    public void WinRelease_PrefersDisplayVersionAndSplitsAtBuild22000(string? display, string? release, int build, string product, string version)
        => Assert.Equal((product, version), ToolRules.WinRelease(display, release, build));

    [Fact]
    public void BcdId_FindsTheNewEntryId()
    {
        Assert.Equal("{0cb3b571-2f2e-4343-a879-d86a476d7215}",
            ToolRules.BcdId("The entry {0cb3b571-2f2e-4343-a879-d86a476d7215} was successfully created."));
        // Output without a braced id gives null rather than an empty string.
        Assert.Null(ToolRules.BcdId("The parameter is incorrect."));
    }
}

public class WinLicenseTests
{
    [Theory]
    [InlineData("[4.0] CoreSingleLanguage OEM:DM", "Windows Home Single Language")]
    [InlineData("[4.0] ProfessionalEducation OEM:DM", "Windows Pro Education")]
    [InlineData("[4.0] Professional OEM:DM", "Windows Pro")]
    [InlineData(" ServerStandard ", "ServerStandard")]
    [InlineData("", "")]
    public void KeyEdition_TestsSpecificNamesFirst(string desc, string edition) => Assert.Equal(edition, WinLicense.KeyEdition(desc));

    [Theory]
    [InlineData("Windows(R) Operating System, VOLUME_KMSCLIENT channel, OEM", true, "Volume / KMS (thường là crack)")]
    [InlineData("Windows(R) Operating System, OEM_DM channel", false, "OEM (key theo máy)")]
    [InlineData("Windows(R) Operating System, RETAIL channel", false, "Retail (key bán lẻ / bản quyền số)")]
    [InlineData("Windows(R) Operating System, VOLUME_MAK channel", false, "-")]
    public void Channel_UsesIsKmsBeforeTheDescription(string desc, bool kms, string channel)
    {
        var li = new LicenseInfo { Description = desc };
        Assert.Equal(kms, li.IsKms);
        Assert.Equal(channel, WinLicense.Channel(li));
    }
}
