using System.Reflection;
using Xunit;

namespace Jalmera.Tests.Setup;

/// <summary>
/// Setup's install job through its entry point, with stubs/cmd/cmd.sh as ComSpec and a temporary
/// XDG_DATA_HOME as the user's local data folder. The environment is process-wide, so these tests
/// stay in one class, whose tests xunit runs one at a time.
/// </summary>
public sealed class SetupTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("jalmera-setup-").FullName;

    public SetupTests()
    {
        Environment.SetEnvironmentVariable("ComSpec",
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/cmd/cmd.sh")));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _root);
        Environment.SetEnvironmentVariable("CMD_STUB_LOG", Log);
    }

    private string Channel => Path.Combine(_root, "Jalmera-Taller", "update-channel.txt");
    private string Log => Path.Combine(_root, "cmd.log");

    public void Dispose()
    {
        foreach (var name in new[] { "ComSpec", "XDG_DATA_HOME", "CMD_STUB_LOG", "CMD_STUB_EXIT" })
            Environment.SetEnvironmentVariable(name, null);
        Directory.Delete(_root, true);
    }

    /// <summary>Runs Setup with the installer (the stand-in) ending with the given exit code.</summary>
    private static int Run(int installerExit)
    {
        Environment.SetEnvironmentVariable("CMD_STUB_EXIT", installerExit.ToString());
        // Setup waits for Enter when it fails itself.
        Console.SetIn(new StringReader(""));
        return (int)Assembly.Load("Setup").EntryPoint!.Invoke(null, [Array.Empty<string>()])!;
    }

    [Fact]
    public void InstallWritesTheChannelAndRemovesItsTempFolder()
    {
        Assert.Equal(0, Run(0));
        Assert.Equal("taller"u8.ToArray(), File.ReadAllBytes(Channel));
        var launcher = File.ReadAllText(Log).Trim()["/c ".Length..];
        Assert.EndsWith("Instalar-Jalmera.cmd", launcher);
        Assert.False(Directory.Exists(Path.GetDirectoryName(launcher)));
    }

    /// <summary>A failed install puts back the channel there was, or removes the one it wrote.</summary>
    [Theory]
    [InlineData(null)]
    [InlineData("beta")]
    public void FailedInstallRestoresThePreviousChannel(string? previous)
    {
        if (previous != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Channel)!);
            File.WriteAllText(Channel, previous);
        }
        Assert.Equal(7, Run(7));
        Assert.Equal(previous, File.Exists(Channel) ? File.ReadAllText(Channel) : null);
    }
}
