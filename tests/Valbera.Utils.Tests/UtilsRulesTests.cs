/*
 * Checks three utility rules: natural sorting, e-mail validation and the string converter of an
 * encrypted setting.
 */
using Valbera.Utils;
using Valbera.Utils.Settings;

public class UtilsRulesTests
{
    [Fact]
    public void NaturalSortingOrdersDigitRunsAsNumbers()
    {
        // The second argument picks the sort key from each item; here the key is the item itself.
        var sorted = NaturalSorting.Sort(["file 10", "file9", "file1", "a"], x => x);
        Assert.Equal(["a", "file1", "file9", "file 10"], sorted);
    }

    [Theory]
    [InlineData("someone@example.com", true)]
    [InlineData("not an email", false)]
    public void ValidateEmail(string email, bool valid) => Assert.Equal(valid, Validators.ValidateEmail(email));

    [Fact]
    public void EncryptedSettingRoundTripsThroughItsConverter()
    {
        var converter = System.ComponentModel.TypeDescriptor.GetConverter(typeof(EncryptedSetting));
        var stored = (string)converter.ConvertTo(new EncryptedSetting("secret"), typeof(string));
        // The stored form must not show the plain text, yet converting it back must restore it.
        Assert.DoesNotContain("secret", stored);
        Assert.Equal("secret", ((EncryptedSetting)converter.ConvertFrom(stored)).Value);
    }
}
