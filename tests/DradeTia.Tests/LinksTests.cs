/*
 * Checks the links the timeline writes around its bars and buttons: which form a bar's dialog
 * opens, how the current URL is escaped into Source and into script, the Add new item link, the
 * print area, scroll wrapping and the item cache. Each request sets options in the query string,
 * several joined with |, and looks for exact fragments of the markup.
 */
using System;
using Xunit;

namespace DradeTia.Tests {
  [Collection("site")]
  public class LinksTests {
    private readonly Site site;
    /// <summary>
    /// Start of the modal dialog call; the checks append the expected form URL to it.
    /// </summary>
    private const string Dialog = "showModalDialog({url:'";

    public LinksTests(Site site) {
      this.site = site;
    }

    [Fact]
    public void EventBarsOpenTheItemsDisplayForm() {
      string page = new User(site).Get("Test.aspx?DefaultView=Month&note=Ann's");
      // Source holds the page's path and query URL-encoded, the apostrophe as %27, and ID=1 is
      // Standup.
      Assert.Contains(Dialog + "/sites/team/Lists/Calendar/DispForm.aspx?Source=%2FTest.aspx%3FDefaultView%3DMonth%26note%3DAnn%27s&ID=1', title:'Details'", page);
      Assert.Contains("function aetlwpRefreshCallback", page);
      Assert.Contains("location.href = '\\u002fTest.aspx\\u003fDefaultView\\u003dMonth\\u0026note\\u003dAnn\\u0027s';", page);
      Assert.Contains("title:'Détails\\u0020de\\u0020l\\u0027événement'", new User(site).Get("Test.aspx?DefaultView=Month&Localization="
        + "Nom;Semaine du;journée;Ajouter;Nouvel élément;Jour;Semaine;Mois;Année;Aujourd'hui;Imprimer;Détails de l'événement;Trimestre;Semaine"));
    }

    [Fact]
    public void LinkOptionsChooseTheFormOrNone() {
      Assert.DoesNotContain("DispForm.aspx", new User(site).Get("Test.aspx?DefaultView=Year&Options=detailview=0"));
      string template = new User(site).Get("Test.aspx?DefaultView=Quarter&Options=detailviewtemplate=/forms/Show.aspx?List=Calendar%26");
      // Dialog's ( and { are escaped for the regex; the template ends in %26, an encoded &, so
      // List=Calendar& is followed by Source and then ID=4, the Review item.
      Assert.Matches(Dialog.Replace("(", "\\(").Replace("{", "\\{") + "/forms/Show.aspx\\?List=Calendar&Source=[^&']*&ID=4'", template);
      // With ifr=f1 the bars are expected to call openItem with the display form.
      Assert.Contains("onclick=\"openItem('/sites/team/Lists/Calendar/DispForm.aspx?Source=", new User(site).Get("Test.aspx?DefaultView=Week&ifr=f1"));
      // editform sets the edit form and editown=1 is expected to link only the current user's
      // items: site.xml's user is ID 1, Ann, who wrote item 1, while item 4 is Bob's.
      string own = new User(site).Get("Test.aspx?DefaultView=Week&GroupBy=Location&Options=editform=/forms/Edit.aspx?ID=|editown=1");
      // After the ID the edit URL is expected to carry an empty resource, the group name and an
      // empty max.
      Assert.Contains(Dialog + "/forms/Edit.aspx?ID=1&resource=&group=Room A&max=", own);
      Assert.DoesNotContain("/forms/Edit.aspx?ID=4", own);
      Assert.DoesNotContain("DispForm.aspx", own);
      // Without editown, Bob's item 4 gets the edit link too; with no GroupBy its group is the
      // list title, Calendar.
      Assert.Contains(Dialog + "/forms/Edit.aspx?ID=4&resource=&group=Calendar&max=", new User(site).Get("Test.aspx?DefaultView=Day&Options=editform=/forms/Edit.aspx?ID="));
    }

    [Fact]
    public void AddNewItemOpensTheNewFormOnTheCurrentDateAndTime() {
      string page = new User(site).Get("Test.aspx?DefaultView=Day&AddNewItem=true&Options=urldate=start");
      // The new form URL ends with today's short date and a space: the Add new item link stops
      // there, while a timeline cell adds its time.
      string form = "/sites/team/Lists/Calendar/NewForm.aspx?Source=%2FTest.aspx%3FDefaultView%3DDay%26AddNewItem%3Dtrue%26Options%3Durldate%3Dstart&start=" + Site.Today.ToShortDateString() + " ";
      Assert.Contains("<span>" + "<a href='#' onclick=\"javascript:function tdql2(){SP.UI.ModalDialog." + Dialog + form + "', title:'New\\u0020Item', dialogReturnValueCallback:AETLRefreshCallback})}tdql2();return false;\">Add new item</a></span>", page);
      // A day cell link is expected at 7:15, its dialog titled New Item: plus the list title.
      Assert.Contains(Dialog + form + "7:15', title:'New\\u0020Item\\u003a\\u0020Calendar'", page);
      // newitemlink=0 removes the link even with AddNewItem=true.
      Assert.DoesNotContain("Add new item</a>", new User(site).Get("Test.aspx?AddNewItem=true&Options=newitemlink=0"));
    }

    [Fact]
    public void PrintAreaHoldsTheTimelineUnderItsTitle() {
      // {date} in printtitle is expected to become today's long date in the day view.
      string page = new User(site).Get("Test.aspx?DefaultView=Day&PrintButton=true&Options=printtitle=Plan for {date}");
      Assert.Contains("<div id='AETLprint' style='display:none'><span style='font-size:20px;font-weight:bold'>Plan for " + Site.Today.ToString("D") + "</span><hr style='height:4px;background:gray'><table class=AETLtable", page);
      // After the table, the print area lists each group's items under its name, Standup at 9:00
      // first under Calendar.
      Assert.Contains("</table><b>Calendar</b><ul><li>" + Site.Today.AddHours(9).ToString("t"), page);
      Assert.Contains("function printAETL()", page);
    }

    [Fact]
    public void ScrollBarOptionsWrapTheTable() {
      // scrollbar=1 with scrollwidth wraps the table in a horizontally scrolling div of that
      // width.
      Assert.Contains("<div style='overflow-x:auto;width:640px'><table class=AETLtable", new User(site).Get("Test.aspx?Options=scrollbar=1|scrollwidth=640"));
      Assert.Contains(".AETLbody {display:block;overflow-x:hidden;overflow-y:auto;height:90px}", new User(site).Get("Test.aspx?Options=scrollbar=5"));
    }

    [Fact]
    public void CachedItemsHideNewOnesUntilTheCacheTimeHasPassed() {
      // The list is restored in finally so later tests on the shared site see the four standard
      // items even if an assertion fails.
      try {
        // This first request with CacheDuration=5 caches the list before item 9 exists.
        Assert.DoesNotContain("Added", new User(site).Get("Test.aspx?CacheDuration=5"));
        string[][] items = Site.Items();
        Array.Resize(ref items, items.Length + 1);
        items[items.Length - 1] = Site.Item(9, "Added", Site.Today.AddHours(12), Site.Today.AddHours(13), "Room C", "Meeting", "1;#Ann");
        site.WriteList(items);
        // Item 9 is now in site.xml, but the cached items are still expected to be shown.
        Assert.DoesNotContain("Added", new User(site).Get("Test.aspx?CacheDuration=5"));
        // CacheDuration=0 reads the list again, so the new item appears.
        Assert.Contains("Added", new User(site).Get("Test.aspx?CacheDuration=0"));
      } finally {
        site.WriteList(Site.Items());
      }
    }
  }
}
