using Xunit;
using UtilsLibrary;

public class UtilsLibraryTests
{
    [Fact]
    public void IsStringEmptyCountsNullAndEmptyButNotWhitespace()
    {
        Assert.True(IsEmpty.IsStringEmpty(null));
        Assert.True(IsEmpty.IsStringEmpty(""));
        Assert.False(IsEmpty.IsStringEmpty(" "));
        Assert.False(IsEmpty.IsStringEmpty("a"));
    }
}
