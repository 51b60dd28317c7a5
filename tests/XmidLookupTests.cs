namespace Tests;
using SelleTra;
using Xunit;

public class XmidLookupTests
{
    [Fact]
    public void CleanXmidCutsToThirtyTwoHexDigitsAndZeroFillsAShortId()
    {
        Assert.Equal("0123456789ABCDEF0123456789ABCDEF", XmidLookup.CleanXmid("{01234567-89ab-cdef-0123-456789abcdef-FFFF}", XmidFillMode.Zeros));
        Assert.Equal("12AB" + new string('0', 28), XmidLookup.CleanXmid("12ab", XmidFillMode.Zeros));
    }
}
