using CydaLio.Services;
using CydaLio.Views;
using Xunit;
using V = CydaLio.Views.KeyPressRules.Verdict;

namespace CydaLio.Tests;

public class DeviceTests
{
    private const int A = 0x1E, S = 0x1F, Enter = 0x1C, NumEnter = 0x11C;

    [Fact]
    public void Keyboard_PressAndReleaseIsGood_PerScanCode()
    {
        var r = new KeyPressRules();
        r.Down(Enter, 0);
        Assert.Equal(V.None, r[Enter]);
        r.Up(Enter, 120);
        Assert.Equal(V.Ok, r[Enter]);
        Assert.Equal(V.None, r[NumEnter]);
    }

    [Fact]
    public void Keyboard_PressRightAfterReleaseIsBounce_SlowerRetapIsNot()
    {
        var r = new KeyPressRules();
        r.Down(A, 0); r.Up(A, 100); r.Down(A, 120); r.Up(A, 200);
        Assert.Equal(V.Bounce, r[A]);
        r.Down(S, 0); r.Up(S, 100); r.Down(S, 100 + KeyPressRules.BounceMs); r.Up(S, 250);
        Assert.Equal(V.Ok, r[S]);
    }

    [Fact]
    public void Keyboard_RepeatingOrHeldKeyIsStuck_UnlessWindowLeft()
    {
        var r = new KeyPressRules();
        r.Down(A, 0); r.Down(A, 500);
        Assert.Equal(V.None, r[A]);
        r.Down(A, KeyPressRules.StuckMs);
        Assert.Equal(V.Stuck, r[A]);
        r.Up(A, 1100);
        Assert.Equal(V.Stuck, r[A]);

        r.Down(S, 0);
        Assert.False(r.Tick(900));
        Assert.True(r.Tick(1200));
        Assert.Equal(V.Stuck, r[S]);

        r.Down(Enter, 0);
        r.Forget();
        Assert.False(r.Tick(5000));
        Assert.Equal(V.None, r[Enter]);
    }

    [Fact]
    public void Tone_LeftOnlyLeavesRightSilent_AndEnds()
    {
        var tone = new Tone(440, left: true, right: false, seconds: 0.05);
        var buf = new float[8820];
        var n = tone.Read(buf, 0, buf.Length);
        Assert.Equal(2 * 2205, n);
        Assert.All(Enumerable.Range(0, n / 2), i => Assert.Equal(0f, buf[2 * i + 1]));
        Assert.Contains(Enumerable.Range(0, n / 2), i => Math.Abs(buf[2 * i]) > 0.1f);
        Assert.Equal(0, tone.Read(buf, 0, buf.Length));
    }

    [Fact]
    public void Tone_NoteFrequencyFromMiddleC()
    {
        Assert.Equal(261.626, Tone.NoteFrequency(0), 3);
    }

    [Theory]
    [InlineData(1200, 0x11u, 0xEu, 120.0)]    // 1200 × 10⁻² cm
    [InlineData(4000, 0x13u, 0xDu, 101.6)]    // 4000 × 10⁻³ inch
    public void Touchpad_PhysicalSizeInCentimetresOrInchesToMm(int phys, uint units, uint exp, double mm)
        => Assert.Equal(mm, PtpRaw.ToMm(phys, units, exp), 6);
}
