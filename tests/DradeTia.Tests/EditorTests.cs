/*
 * Asks for Test.aspx with edit=1, which makes the example host add the part's editor parts, and
 * expects tl1's editor part div with the DradeTia assembly version in it.
 */
using Xunit;

namespace DradeTia.Tests {
  [Collection("site")]
  public class EditorTests {
    private readonly Site site;

    public EditorTests(Site site) {
      this.site = site;
    }

    [Fact]
    public void EditModeShowsTheSettingsPanelWithTheVersion() {
      string page = new User(site).Get("Test.aspx?edit=1");
      Assert.Contains("<div id=\"tl1_editorPart\"", page);
      Assert.Contains("Version " + typeof(BrabeLio).Assembly.GetName().Version, page);
    }
  }
}
