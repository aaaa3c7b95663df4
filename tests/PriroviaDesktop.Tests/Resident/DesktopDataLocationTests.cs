using Prirovia.Desktop.Resident;
using Xunit;

namespace Prirovia.Desktop.Tests.Resident;

public class DesktopDataLocationTests
{
    [Fact]
    public void DevelopmentRefusesARelativeRootAndTheLiveProfileWhileReleaseIgnoresTheEnvironment()
    {
        var appData = Path.Combine(Path.GetTempPath(), "prirovia-location-" + Guid.NewGuid().ToString("N"));
        var development = DesktopDataLocation.BuildFlavor.Development;
        Dictionary<string, string> Root(string value) => new() { [DesktopDataLocation.DataRootEnvironmentKey] = value };
        // In development, a relative root is refused.
        Assert.Equal("data-root-relative", Assert.Throws<DesktopDataLocation.RefusedException>(
            () => DesktopDataLocation.Resolve(development, Root("data"), appData)).Code);
        // A root inside the host product's live data folder.
        var insideHostLive = Path.Combine(appData, ProductIdentity.HostProductName, "data");
        Assert.Equal("live-profile-refused", Assert.Throws<DesktopDataLocation.RefusedException>(
            () => DesktopDataLocation.Resolve(development, Root(insideHostLive), appData)).Code);
        // Without an override, development uses its own folder, apart from the release location.
        Assert.Equal(Path.Combine(appData, "com.drarano.remote.native-development", ProductIdentity.ProductName),
            DesktopDataLocation.Resolve(development, new Dictionary<string, string>(), appData).ControllerRoot);
        // Release ignores the environment root, even one development would refuse.
        var release = DesktopDataLocation.Resolve(DesktopDataLocation.BuildFlavor.Release, Root(insideHostLive), appData);
        Assert.Equal(Path.Combine(appData, ProductIdentity.ProductName), release.ControllerRoot);
        Assert.True(release.Release);
    }
}
