/*
 * Checks that IsUpdateAvailable reports an update only for a strictly higher latest version, and
 * none when the latest version is not a number.
 */
using MitaRix.PdksGateway.Models;

namespace PdksGateway.Tests;

public class AppVersionInfoTests
{
    [Fact]
    public void UpdateIsAvailableOnlyForAHigherVersionNumber()
    {
        Assert.True(new AppVersionInfo { LatestVersion = "1.1.0" }.IsUpdateAvailable("1.0.0"));
        Assert.False(new AppVersionInfo { LatestVersion = "1.0.0" }.IsUpdateAvailable("1.0.0"));
        Assert.False(new AppVersionInfo { LatestVersion = "0.9.0" }.IsUpdateAvailable("1.0.0"));
        // Compared as text, "1.10.0" sorts below "1.9.0", so this expects each part to compare as
        // a number.
        Assert.True(new AppVersionInfo { LatestVersion = "1.10.0" }.IsUpdateAvailable("1.9.0"));
        Assert.False(new AppVersionInfo { LatestVersion = "yeni" }.IsUpdateAvailable("1.0.0"));
    }
}
