using net.welvevel.DataStore;
using net.welvevel.WebPassProCore;
using Xunit;

public class WebPassProTests
{
    [Fact]
    public void CreateWebPassProDataMakesA128CharProfileFromTheAnswers()
    {
        Profile p = WebPassPro2DataFactory.CreateWebPassProData("blue", "ann", "aunt", "bob", "mint", "rex", "1234", "5550100", "smith");
        Assert.Equal(128, p.GetData().Length);
        Assert.Equal(127848153, p.GetCheckSum());

        // The answers are lower-cased first, so case doesn't change the profile.
        Profile upper = WebPassPro2DataFactory.CreateWebPassProData("BLUE", "Ann", "aunt", "bob", "mint", "rex", "1234", "5550100", "Smith");
        Assert.Equal(p.GetData(), upper.GetData());
        Assert.Equal(p.GetCheckSum(), upper.GetCheckSum());

        Profile other = WebPassPro2DataFactory.CreateWebPassProData("red", "ann", "aunt", "bob", "mint", "rex", "1234", "5550100", "smith");
        Assert.NotEqual(p.GetCheckSum(), other.GetCheckSum());
        Assert.NotEqual(new string(p.GetData()), new string(other.GetData()));
    }
}
