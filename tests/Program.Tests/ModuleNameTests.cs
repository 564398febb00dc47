using Microsoft.Vbe.Interop;
using soldador;
using Xunit;

public class ModuleNameTests
{
    private readonly VbaModuleManager manager = new VbaModuleManager(new VBE());

    [Fact]
    public void ValidNameIsEnabled()
    {
        Assert.True(this.manager.ValidateModuleName("Module_1").IsValid());
    }

    /// <summary>
    /// Each case fixes one naming rule: empty input falls back to Module, a leading digit gets an M
    /// in front, characters outside a name become underscores, a reserved word gets a trailing
    /// underscore, and 34 characters are cut to 31.
    /// </summary>
    [Theory]
    [InlineData("", "Module")]
    [InlineData("1abc", "M1abc")]
    [InlineData("my-mod 1", "my_mod_1")]
    [InlineData("Date", "Date_")]
    [InlineData("A234567890123456789012345678901234", "A234567890123456789012345678901")]
    public void InvalidNameIsRefusedWithMessageAndSuggestion(string name, string suggestion)
    {
        var result = this.manager.ValidateModuleName(name);
        Assert.False(result.IsValid());
        Assert.False(string.IsNullOrEmpty(result.GetMessage()));
        Assert.Equal(suggestion, result.GetSuggestion());
    }
}
