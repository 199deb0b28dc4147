using CydaLio.Services;
using CydaLio.Views;
using Xunit;

namespace CydaLio.Tests;

public class StartTests
{
    [Theory]
    [InlineData("", "\"\"")]
    [InlineData(@"C:\dir\", "\"C:\\dir\\\\\"")]
    [InlineData("a\\\"b", "\"a\\\\\\\"b\"")]
    public void QuoteArg_FollowsWindowsCommandLineRules(string arg, string quoted)
        => Assert.Equal(quoted, SelfRestart.QuoteArg(arg));

    [Fact]
    public void NativeHost_RecognisesTheBrowsersArguments()
    {
        Assert.True(NativeHost.IsHost(["chrome-extension://abc/", "--parent-window=1234"]));
        Assert.False(NativeHost.IsHost(["/tray"]));
    }
}
