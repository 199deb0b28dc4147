using CydaLio.Lang;
using CydaLio.Navigation;
using CydaLio.Services;
using Xunit;

namespace CydaLio.Tests;

public class ServicesTests
{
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
        Assert.False(SelfRestart.Handle(args, out var rest));
        Assert.Equal(["/open", "tool:x|tools"], rest);
    }

    [Fact]
    public void SelfRestart_RestartWithoutPid_LeftAlone()
    {
        string[] args = ["/open", "x", "--ti-restart"];
        Assert.False(SelfRestart.Handle(args, out var rest));
        Assert.Equal(args, rest);
    }

    [Fact]
    public void Strings_KnownKeyIsVietnamese_UnknownFallsBackToKey()
    {
        Assert.Equal("Nhiệt độ CPU", Strings.T("stress.metric.temp"));
        Assert.Equal("stress.metric.nope", Strings.T("stress.metric.nope"));
    }

    [Fact]
    public void TextFold_StripsDiacriticsAndCase()
    {
        Assert.Equal("dia cung ssd", TextFold.Fold("  Đĩa Cứng SSD "));
        Assert.Equal("", TextFold.Fold(null));
    }
}
