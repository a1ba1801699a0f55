/*
 * Loads the deployment settings from the test output folder and checks the workshop and relay
 * flags and the data folder name.
 */
using Jalmera.Services;
using Xunit;

namespace Jalmera.Tests.Services;

public class DeploymentTests
{
    [Fact]
    public void ShippedDeploymentIsTheWorkshopRelayEdition()
    {
        var deployment = Deployment.Load(AppContext.BaseDirectory);
        Assert.True(deployment.Workshop);
        Assert.True(deployment.Relay);
        Assert.Equal("Jalmera-Taller", deployment.DataFolder);
    }
}
