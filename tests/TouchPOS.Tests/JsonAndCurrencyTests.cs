/*
 * Checks the currency code sent to the card reader for a till symbol. It also checks what the JSON
 * reading helpers are expected to return for text, numbers, booleans, arrays and missing or null
 * properties, all read from one shared sample object.
 */
using System.Globalization;
using System.Text.Json;
using TouchPOS.Services;

namespace TouchPOS.Tests;

/// <summary>The card reader's currency code (SumUpSoloService) and RestHttp's JSON readers.</summary>
public class JsonAndCurrencyTests
{
    /// <summary>
    /// Each property feeds a particular case: numbers as text, an exponent, a fraction, a null, an
    /// array and an object.
    /// </summary>
    private static readonly JsonElement Row = JsonDocument.Parse("""
        {"name":"Chips","num":12,"numText":"12","dec":"4.50","exp":"1e2","frac":"12.5","nul":null,
         "yes":true,"no":false,"one":"1","trueText":"true","titleText":"True","list":[1,2],"obj":{"a":1}}
        """).RootElement;

    /// <summary>
    /// Surrounding spaces and letter case are ignored, and a symbol with no mapping gives GBP.
    /// </summary>
    [Theory]
    [InlineData("£", "GBP")]
    [InlineData(" € ", "EUR")]
    [InlineData("$", "USD")]
    [InlineData("chf", "CHF")]
    [InlineData("kr", "GBP")]
    public void CurrencyCodeTurnsTheTillSymbolIntoAnIsoCode(string symbol, string code) =>
        Assert.Equal(code, SumUpSoloService.CurrencyCode(symbol));

    [Fact]
    public void STakesTextOrRawValueAndDefaultsWhenMissingOrNull()
    {
        Assert.Equal("Chips", Row.S("name"));
        Assert.Equal("12", Row.S("num"));
        Assert.Equal("-", Row.S("missing", "-"));
        Assert.Equal("-", Row.S("nul", "-"));
        // Called on an array instead of an object, the default comes back.
        Assert.Equal("-", Row.GetProperty("list").S("name", "-"));
    }

    [Fact]
    public void IReadsNumbersAndNumericTextButOnlyWholeOnes()
    {
        Assert.Equal(12, Row.I("num"));
        Assert.Equal(12, Row.I("numText"));
        // 12.5 as text is not whole, so the default is returned instead of a rounded value.
        Assert.Equal(-1, Row.I("frac", -1));
        Assert.Equal(-1, Row.I("missing", -1));
        Assert.Equal(-1, Row.I("nul", -1));
    }

    [Fact]
    public void DReadsNumericTextInvariantlyWhateverTheTillCulture()
    {
        var culture = CultureInfo.CurrentCulture;
        try
        {
            // Under this culture the comma is the decimal mark, so reading 4.50 with the current
            // culture would give a different value; the finally block restores the culture for
            // other tests.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            Assert.Equal(4.50m, Row.D("dec"));
            Assert.Equal(100m, Row.D("exp"));
            Assert.Equal(12m, Row.D("num"));
            Assert.Equal(-1m, Row.D("missing", -1m));
            Assert.Equal(-1m, Row.D("nul", -1m));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void BTakesJsonBooleansAndOnlyOneOrLowerCaseTrueText()
    {
        Assert.True(Row.B("yes"));
        Assert.False(Row.B("no", true));
        Assert.True(Row.B("one"));
        Assert.True(Row.B("trueText"));
        Assert.False(Row.B("titleText"));
        Assert.True(Row.B("missing", true));
    }

    [Fact]
    public void ArrGivesTheElementsOfAnArrayAndNothingOtherwise()
    {
        Assert.Equal(new[] { 1, 2 }, Row.Arr("list").Select(e => e.GetInt32()));
        Assert.Empty(Row.Arr("obj"));
        Assert.Empty(Row.Arr("missing"));
        Assert.Empty(Row.Arr("nul"));
        Assert.Empty(Row.GetProperty("list").Arr("list"));
    }
}
