/*
 * Drives the timeline's filters through the query string: a PropertyFilter on a column, and the
 * example host's Field and Filter Values providers, whose values fill {0} and {1}..{9}
 * placeholders. The checks read back which Location groups remain.
 */
using Xunit;

namespace DradeTia.Tests {
  [Collection("site")]
  public class FilterTests {
    private readonly Site site;

    public FilterTests(Site site) {
      this.site = site;
    }

    [Fact]
    public void PropertyFilterKeepsTheItemsWithThatColumnText() {
      string[] rows = Timeline.Rows(new User(site).Get("Test.aspx?GroupBy=Location&PropertyFilter=Category=Meeting"));
      // Items 1 and 4 are the Meetings; grouped by Location they give "" (item 4) and "Room A"
      // (item 1).
      Assert.Equal(new[] {"", "Room A"}, rows);
    }

    [Fact]
    public void FieldConnectionFillsThePlaceholder() {
      // Without a field connection the test expects all three Location groups, so an unfilled {0}
      // is not expected to filter anything.
      Assert.Equal(new[] {"Room B"}, Timeline.Rows(new User(site).Get("Test.aspx?GroupBy=Location&PropertyFilter=Location={0}&field=Room B")));
      Assert.Equal(3, Timeline.Rows(new User(site).Get("Test.aspx?GroupBy=Location&PropertyFilter=Location={0}")).Length);
    }

    [Fact]
    public void FilterProvidersFillTheirPlaceholdersWithAnyOfTheirValues() {
      // filter2 values Training and Holiday match items 2 (Room B) and 3 (Room A); filter1 is not
      // referenced by the PropertyFilter.
      Assert.Equal(new[] {"Room A", "Room B"}, Timeline.Rows(new User(site).Get("Test.aspx?GroupBy=Location&PropertyFilter=Category={2}&filter2=Training;Holiday&filter1=Nothing")));
      Assert.Equal(new[] {"Room B"}, Timeline.Rows(new User(site).Get("Test.aspx?GroupBy=Location&PropertyFilter=Location=Room {1}&filter1=B;C")));
      // An empty filter2 gives FilterProvider null values, which is expected to keep every group.
      Assert.Equal(3, Timeline.Rows(new User(site).Get("Test.aspx?GroupBy=Location&PropertyFilter=Category={2}&filter2=")).Length);
    }
  }
}
