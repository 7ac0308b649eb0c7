/*
 * Checks how the timeline lays out the four list items of Site: the evaluation notice and its
 * stored install date, group rows and their order, the period title and each bar's "unit,cell"
 * position in the day, week, month, quarter and year views, item-based options and styles,
 * navigation and view tabs across postbacks, and the error shown for an unknown list or view.
 * Expected dates come from Site.Today and Site.Monday, and positions are read with Timeline.Bar.
 */
using System;
using System.Text.RegularExpressions;
using Xunit;

namespace DradeTia.Tests {
  [Collection("site")]
  public class TimelineTests {
    private readonly Site site;
    private static readonly DateTime Today = Site.Today;
    private static readonly DateTime Monday = Site.Monday;

    public TimelineTests(Site site) {
      this.site = site;
    }

    [Fact]
    public void EvaluationRunsThirtyDaysFromTheFirstUseAndNoKeyPassesIt() {
      // Each request passes a different ID; a part with no install date is expected to start with
      // 30 days left.
      string fresh = new User(site).Get("Test.aspx?ID=fresh");
      Assert.Contains("class=AETLtable", fresh);
      Assert.Contains("Evaluation period: 30 days left", fresh);
      // An install date 400 days ahead still gives the full 30 days, not more.
      Assert.Contains("Evaluation period: 30 days left", new User(site).Get("Test.aspx?ID=future&InstallDate=" + Today.AddDays(400).ToString("s")));
      // Installed 29 days ago leaves 30 - 29 = 1 day.
      string later = new User(site).Get("Test.aspx?ID=later&InstallDate=" + Today.AddDays(-29).ToString("s"));
      Assert.Contains("Evaluation period: 1 days left", later);
      // At 30 days the period has ended: the table is replaced by the notice, and with edit=1 the
      // given license key is reported as not valid.
      string ended = new User(site).Get("Test.aspx?ID=ended&InstallDate=" + Today.AddDays(-30).ToString("s") + "&LicenseKey=ABCD-1234&edit=1");
      Assert.Contains("The evaluation period has ended", ended);
      Assert.DoesNotContain("class=AETLtable", ended);
      Assert.Contains("License key not valid", ended);
    }

    [Fact]
    public void TheHostKeepsTheInstallDateBetweenRequests() {
      // Sets an install date 40 days back; the example host's Zone writes it to InstallDates.txt
      // while rendering.
      new User(site).Get("Test.aspx?ID=kept&InstallDate=" + Today.AddDays(-40).ToString("s"));
      // No InstallDate in the query now, so the ended period must come from the stored date.
      Assert.Contains("The evaluation period has ended", new User(site).Get("Test.aspx?ID=kept"));
      // After a restart the date is read from the file again.
      site.Restart();
      Assert.Contains("The evaluation period has ended", new User(site).Get("Test.aspx?ID=kept"));
    }

    [Fact]
    public void OneRowPerGroupInNameOrderOrBySortColumn() {
      // Without GroupBy every item falls in one row named after the list, Calendar.
      Assert.Equal(new[] {"Calendar"}, Timeline.Rows(new User(site).Get("Test.aspx")));
      // Item 4's empty Location shows as the emptygroup text.
      Assert.Equal(new[] {"(none)", "Room A", "Room B"}, Timeline.Rows(new User(site).Get("Test.aspx?GroupBy=Location&Options=emptygroup=(none)")));
      // Ranks by group: "" has item 4 (6), Room B item 2 (8), Room A items 1 and 3 (9 and 7).
      Assert.Equal(new[] {"", "Room B", "Room A"}, Timeline.Rows(new User(site).Get("Test.aspx?GroupBy=Location&Options=sortby=Rank")));
      // HideEmptyRows in the day view drops Room B, whose only item is on this week's Tuesday; the
      // first localized name heads the group column.
      string day = new User(site).Get("Test.aspx?GroupBy=Location&DefaultView=Day&HideEmptyRows=true&Localization=Gruppe;Woche;ganztags;Neu;Neu;Tag;Woche;Monat;Jahr;Heute;Druck;Details;Quartal;KW");
      Assert.Equal(new[] {"", "Room A"}, Timeline.Rows(day));
      Assert.Contains(">Gruppe</th>", day);
    }

    [Fact]
    public void DayViewPlacesEventsByQuarterHour() {
      // CategoryColors maps Category values to colors, %23 being an encoded #.
      string page = new User(site).Get("Test.aspx?DefaultView=Day&GroupBy=Location&Category=Category&CategoryColors=Meeting=%23112233;Training=%23445566");
      Assert.Equal(Today.ToString("D"), Timeline.PeriodTitle(page));
      Assert.Contains(">7 AM</th>", page);
      // Standup at 9:00 is in unit 2 and Review at 14:00 in unit 7, so the units are hours from 7
      // AM: 9 - 7 = 2 and 14 - 7 = 7.
      Assert.Equal("2,0", Timeline.Bar(page, "Room A", "Standup"));
      Assert.Equal("7,0", Timeline.Bar(page, "", "Review"));
      // The tooltip lists the time span, title, location and category.
      Assert.Contains("background-color:#112233' width=25% title='" + Today.AddHours(9).ToString("t") + " - " + Today.AddHours(10).ToString("t") + "\nStandup\nRoom A\n(Meeting)'", page);
      Assert.Contains("#445566'>&nbsp;</div></td><td>&nbsp;Training&nbsp;", page);
      // AmPm=false gives 24-hour headers; StartHour=9 makes 9:00 unit 0 and EndHour=12 keeps 13:00
      // out.
      string military = new User(site).Get("Test.aspx?DefaultView=Day&AmPm=false&StartHour=9&EndHour=12");
      Assert.Contains(">09:00</th>", military);
      Assert.DoesNotContain(">13:00</th>", military);
      Assert.Equal("0,0", Timeline.Bar(military, "Calendar", "Standup"));
    }

    [Fact]
    public void WeekViewPlacesEventsByDayAndQuarterHour() {
      string page = new User(site).Get("Test.aspx?DefaultView=Week&GroupBy=Location&ShowHourMarkers=true&Options=weeknumbers=1");
      Assert.StartsWith("Week of " + Monday.ToString("d"), Timeline.PeriodTitle(page));
      Assert.Contains(">" + Monday.ToString("ddd, dd MMM") + "</th>", page);
      Assert.Contains("<th rowspan=3", page);
      // Course, on Tuesday from 8:00, is in unit 1 with Monday as unit 0.
      Assert.Equal("1,4", Timeline.Bar(page, "Room B", "Course"));
      // Saturday is left out by default and appears with HideWeekend=false.
      Assert.DoesNotContain(">" + Monday.AddDays(5).ToString("ddd, dd MMM") + "</th>", page);
      Assert.Contains(">" + Monday.AddDays(5).ToString("ddd, dd MMM") + "</th>", new User(site).Get("Test.aspx?DefaultView=Week&HideWeekend=false"));
    }

    [Fact]
    public void MonthQuarterAndYearViewsPlaceEventsByDayWeekAndMonth() {
      string month = new User(site).Get("Test.aspx?DefaultView=Month&Options=dayofweek=1");
      Assert.Equal(Today.ToString("MMMM yyyy"), Timeline.PeriodTitle(month));
      // dayofweek=1 adds the weekday under each day number.
      Assert.Contains(">" + Today.Day + "<br>" + Today.ToString("ddd") + "</th>", month);
      // Month units are days, day 1 being unit 0; Standup is expected at cell 2 of today's unit.
      Assert.Equal((Today.Day - 1) + ",2", Timeline.Bar(month, "Calendar", "Standup"));
      Assert.Contains("AETLtoday", month);
      string quarter = new User(site).Get("Test.aspx?DefaultView=Quarter");
      // The quarter's first month, e.g. month 5 gives (5 - 1) / 3 * 3 + 1 = 4.
      DateTime quarterStart = new DateTime(Today.Year, (Today.Month - 1) / 3 * 3 + 1, 1);
      Assert.Equal("Quarter View Q" + ((Today.Month - 1) / 3 + 1) + " " + Today.Year, Timeline.PeriodTitle(quarter));
      int days = (Today - quarterStart).Days;
      // Quarter units are weeks from the quarter's first day and cells are days within them: 45
      // days in gives "6,3".
      Assert.Equal((days / 7) + "," + (days % 7), Timeline.Bar(quarter, "Calendar", "Review"));
      // ViewName=Meetings uses the view whose Where keeps Category Meeting.
      string year = new User(site).Get("Test.aspx?DefaultView=Year&ViewName=Meetings");
      Assert.Equal("January " + Today.Year + " - December " + Today.Year, Timeline.PeriodTitle(year));
      // Year units are months and cells weeks, day / 7 capped at 3: the 24th gives cell 3.
      Assert.Equal((Today.Month - 1) + "," + Math.Min(Today.Day / 7, 3), Timeline.Bar(year, "Calendar", "Review"));
    }

    [Fact]
    public void ItemColumnsAndStylesShapeTheBars() {
      // endtime=Due makes Standup end at 11:00; Tooltip fills {Title} and {Location}, and showinfo
      // writes the infocolumn text into the bar.
      string day = new User(site).Get("Test.aspx?DefaultView=Day&Tooltip={Title} in {Location}&Options=endtime=Due|infocolumn=Location|showinfo=1");
      string time = Today.AddHours(9).ToString("t") + " - " + Today.AddHours(11).ToString("t");
      Assert.Contains("title='" + time + "\nStandup\nRoom A\nStandup in Room A'", day);
      // Standup now spans 9:00 to 11:00, eight quarter-hour cells, each with the same tooltip.
      Assert.Equal(8, Regex.Matches(day, "title='" + time).Count); // eight quarter hours
      Assert.Contains("px'>Room A</div>", day);
      // starttime=Due moves Standup's start to 11:00; extracolumn=Rank adds its Rank, 10 - 1 = 9.
      string whole = new User(site).Get("Test.aspx?DefaultView=Day&Options=starttime=Due|includeenddate=1|extracolumn=Rank");
      // With includeenddate the tooltip shows full dates, ending at midnight of the next day.
      Assert.Contains("title='" + Today.ToShortDateString() + " " + Today.AddHours(11).ToShortTimeString() + " - " + Today.AddDays(1).ToShortDateString() + " " + Today.ToShortTimeString() + "\nStandup\nRoom A\n9'", whole);
      // gradient=1 colors bars from the numeric Progress column, ID / 4.0.
      Assert.Contains("background-color:rgba(255, 100, 0, 1)", new User(site).Get("Test.aspx?DefaultView=Day&Category=Progress&Options=gradient=1"));
      string month = new User(site).Get("Test.aspx?GroupBy=Location&AlternateRowColors=true&Options=todaycolor=%23abcdef|weekendcolor=%23fedcba");
      Assert.Contains("AETLtoday' style='border-right:1px solid silver;border-bottom:1px solid gray;background-color:#abcdef'", month);
      Assert.Contains("AETLweekend' style='border-right:1px solid silver;border-bottom:1px solid gray;background-color:#fedcba'", month);
      // AlternateRowColors shades Room A, the second group row.
      Assert.Contains("<td class=AETLfirstcolumn style='border-right:1px solid silver;border-bottom:1px solid gray;background-color:#f4f4f4'>Room A", month);
    }

    [Fact]
    public void NavigationButtonsMoveByOneUnitOfTheViewAcrossPostbacks() {
      // One User keeps the view state, so each postback moves on from the last page.
      User user = new User(site);
      user.Get("Test.aspx?DefaultView=Day");
      // Next, next and prev give today + 1, + 2 and + 1; the now button goes back to today.
      Assert.Equal(Today.AddDays(1).ToString("D"), Timeline.PeriodTitle(user.PostBack("tl1$AEcalnext.x=1&tl1$AEcalnext.y=1")));
      Assert.Equal(Today.AddDays(2).ToString("D"), Timeline.PeriodTitle(user.PostBack("tl1$AEcalnext.x=1&tl1$AEcalnext.y=1")));
      Assert.Equal(Today.AddDays(1).ToString("D"), Timeline.PeriodTitle(user.PostBack("tl1$AEcalprev.x=1&tl1$AEcalprev.y=1")));
      Assert.Equal(Today.ToString("D"), Timeline.PeriodTitle(user.PostBack("tl1$AEcalnowview.x=1&tl1$AEcalnowview.y=1")));
      // The week button keeps today's week, next moves seven days, and the month button shows the
      // month of that next Monday.
      Assert.StartsWith("Week of " + Monday.ToString("d"), Timeline.PeriodTitle(user.PostBack("tl1$AEcalweekview.x=1&tl1$AEcalweekview.y=1")));
      Assert.StartsWith("Week of " + Monday.AddDays(7).ToString("d"), Timeline.PeriodTitle(user.PostBack("tl1$AEcalnext.x=1&tl1$AEcalnext.y=1")));
      Assert.Equal(Monday.AddDays(7).ToString("MMMM yyyy"), Timeline.PeriodTitle(user.PostBack("tl1$AEcalmonthview.x=1&tl1$AEcalmonthview.y=1")));
      // Prev in the month view goes back one month.
      Assert.Equal(new DateTime(Monday.AddDays(7).Year, Monday.AddDays(7).Month, 1).AddMonths(-1).ToString("MMMM yyyy"), Timeline.PeriodTitle(user.PostBack("tl1$AEcalprev.x=1&tl1$AEcalprev.y=1")));
    }

    [Fact]
    public void ViewTabsShowTheListViewsItems() {
      User user = new User(site);
      string all = user.Get("Test.aspx?DefaultView=Week&ViewName=All;Meetings");
      Assert.Contains("class=AETLViews", all);
      Assert.Contains("#AETLtabtl1_All {", all);
      Assert.NotEqual("", Timeline.Bar(all, "Calendar", "Course"));
      // A tab is chosen by a postback to tl1 with AETLTab_ and the view title; the Meetings view
      // hides Course, a Training item.
      string meetings = user.PostBack("__EVENTTARGET=tl1&__EVENTARGUMENT=AETLTab_Meetings");
      Assert.Contains("#AETLtabtl1_Meetings {", meetings);
      Assert.Equal("", Timeline.Bar(meetings, "Calendar", "Course"));
      user.PostBack("tl1$AEcalnext.x=1&tl1$AEcalnext.y=1");
      // The chosen tab survives the next and prev postbacks.
      Assert.Contains("#AETLtabtl1_Meetings {", user.PostBack("tl1$AEcalprev.x=1&tl1$AEcalprev.y=1"));
      Assert.Equal("", Timeline.Bar(user.Page, "Calendar", "Course"));
      string ann = user.Get("Test.aspx?DefaultView=Week&ViewName=All;Ann's view");
      Assert.Contains("<td id='AETLtabtl1_Ann&#39;sview' title='select View..'", ann);
      Assert.Contains("__doPostBack('tl1', 'AETLTab_Ann\\u0027s\\u0020view');javascript:return false;\">Ann&#39;s view</td>", ann);
      string annView = user.PostBack("__EVENTTARGET=tl1&__EVENTARGUMENT=" + Uri.EscapeDataString("AETLTab_Ann's view"));
      // The CSS selector escapes the apostrophe as \000027.
      Assert.Contains("#AETLtabtl1_Ann\\000027sview {", annView);
      Assert.NotEqual("", Timeline.Bar(annView, "Calendar", "Course"));
    }

    [Fact]
    public void AnUnknownListOrViewShowsTheErrorInsteadOfTheCalendar() {
      // An unknown list or view shows the ArgumentException message from the SharePoint stubs
      // instead of the table.
      string list = new User(site).Get("Test.aspx?ListName=Nope");
      Assert.Contains("<b>Error:</b> List 'Nope' does not exist", list);
      Assert.DoesNotContain("class=AETLtable", list);
      Assert.Contains("<b>Error:</b> View 'Nope' does not exist", new User(site).Get("Test.aspx?ViewName=Nope"));
    }
  }
}
