using CydaLio.Navigation;
using Xunit;

namespace CydaLio.Tests;

public class ServicesTests
{
    [Fact]
    public void TextFold_StripsDiacriticsAndCase()
    {
        // Trims and lowercases. "Đ" has no Unicode decomposition, so it needs its own mapping to
        // "d".
        Assert.Equal("dia cung ssd", TextFold.Fold("  Đĩa Cứng SSD "));
        Assert.Equal("", TextFold.Fold(null));
    }
}
