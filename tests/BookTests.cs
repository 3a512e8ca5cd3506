using System.Linq;
using Xunit;

public class BookTests
{
    public BookTests() { Scratch.Clear("programs.json", "paired.txt"); }

    [Fact]
    public void ChosenProgramsKeepTheirOrderAndMoveBeforeAnother()
    {
        var book = new ProgramBook("TippdeckBluetooth");
        book.Seen("p1", "Pixel");
        book.Set("a", true); book.Set("b", true); book.Set("c", true);
        book.Set("a", true);
        Assert.Equal(new[] { "a", "b", "c" }, book.Order());
        book.Move("c", "a");
        Assert.Equal(new[] { "c", "a", "b" }, book.Order());
        book.Move("c", "");
        Assert.Equal(new[] { "a", "b", "c" }, book.Order());
        book.Move("a", "gone");
        Assert.Equal(new[] { "b", "c", "a" }, book.Order());
        Assert.Equal(new[] { "b", "c", "a" }, new ProgramBook("TippdeckBluetooth").Order());
    }

    [Fact]
    public void APairedTokenIsKnownToTheNextRunUntilAllAreForgotten()
    {
        var store = new PairStore();
        store.Add("token-1");
        Assert.True(new PairStore().Contains("token-1"));
        Assert.False(new PairStore().Contains("token-2"));
        Assert.False(new PairStore().Contains(""));
        store.RemoveAll();
        Assert.False(new PairStore().Contains("token-1"));
    }

    [Fact]
    public void WidgetNamesComeFromTheCatalogInTheChosenLanguage()
    {
        Tongue.Code = "en";
        Assert.Equal("Weather", WidgetWords.Name("weather"));
        Assert.Equal("Weather & sky", WidgetWords.Group("weather"));
        Assert.Equal("What this PC is playing", WidgetWords.Detail("media"));
        Tongue.Code = "de";
        Assert.Equal("Wetter", WidgetWords.Name("weather"));
        Assert.Equal(WidgetCatalog.All.Length, WidgetCatalog.All.Count(kind => WidgetWords.Name(kind.Id) != kind.Id));
    }
}
