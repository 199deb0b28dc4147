using CydaLio.Services;
using Xunit;

namespace CydaLio.Tests;

public class SelfRestartTests
{
    /// <summary>
    /// Windows argv rules: backslashes are doubled only before a quote or the closing quote, and an
    /// empty argument still needs "".
    /// </summary>
    [Theory]
    [InlineData("", "\"\"")]
    [InlineData(@"C:\dir\", "\"C:\\dir\\\\\"")]
    [InlineData("a\\\"b", "\"a\\\\\\\"b\"")]
    public void QuoteArg_FollowsWindowsCommandLineRules(string arg, string quoted)
        => Assert.Equal(quoted, SelfRestart.QuoteArg(arg));

    [Fact]
    public void SelfRestart_PlainLaunch_KeepsArgs()
    {
        string[] args = ["/tray", "/open", "settings"];
        Assert.False(SelfRestart.Handle(args, out var rest));
        Assert.Equal(args, rest);
    }

    [Fact]
    public void SelfRestart_RestartStep_StripsOwnArgsAndGoesOn()
    {
        // Our own pid is never waited for, so this path does not block.
        string[] args = ["--ti-restart", Environment.ProcessId.ToString(), "/open", "tool:x|tools"];
        // Handle returns false and drops "--ti-restart <pid>", so startup goes on with the rest.
        Assert.False(SelfRestart.Handle(args, out var rest));
        Assert.Equal(["/open", "tool:x|tools"], rest);
    }

    [Fact]
    public void SelfRestart_RestartWithoutPid_LeftAlone()
    {
        // A trailing flag with no pid is not treated as a restart.
        string[] args = ["/open", "x", "--ti-restart"];
        Assert.False(SelfRestart.Handle(args, out var rest));
        Assert.Equal(args, rest);
    }
}
