/*
 * Provides the shared test host and helpers for reading its pages. Site copies the example web
 * app, the test page and the two built DLLs into a fresh temp folder, writes the calendar list as
 * App_Data/site.xml and starts example/run on a loopback port, polling until Test.aspx renders.
 * SiteCollection makes xUnit share one Site across every class marked [Collection("site")], so any
 * test that changes the list must restore it. User wraps an HttpClient with its own cookies and
 * replays postbacks from the last page's view state, and Timeline pulls period titles, group rows
 * and bar positions out of the HTML with regular expressions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace DradeTia.Tests {
  // A copy of the example site in a temp folder with the tests' page and list, served by example/run.
  public class Site : IDisposable {
    /// <summary>
    /// Captured once; the list items and the expected dates are all built from it.
    /// </summary>
    public static readonly DateTime Today = DateTime.Today;
    /// <summary>
    /// Monday of the current week: DayOfWeek counts Sunday as 0, so on a Wednesday (3) this adds 1
    /// - 3 = -2 days, and on a Sunday it adds 1, the next day.
    /// </summary>
    public static readonly DateTime Monday = Today.AddDays(1 - (int) Today.DayOfWeek);
    /// <summary>
    /// A new folder for each Site, so App_Data files are not shared between runs.
    /// </summary>
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "dradetia-" + Guid.NewGuid().ToString("N"));
    public readonly string Root;
    private Process run;

    public Site() {
      string bin = AppDomain.CurrentDomain.BaseDirectory;
      Root = bin;
      // Walks up from the test binaries to the folder that holds example/run.
      while (!File.Exists(Path.Combine(Root, "example", "run"))) {
        Root = Path.GetDirectoryName(Root);
      }
      string example = Path.Combine(Root, "example");
      Directory.CreateDirectory(Path.Combine(Dir, "bin"));
      Directory.CreateDirectory(Path.Combine(Dir, "App_Code"));
      Directory.CreateDirectory(Path.Combine(Dir, "App_Data"));
      // Zone.cs goes to App_Code, where ASP.NET compiles it when the site starts; Test.aspx comes
      // from the test build output.
      File.Copy(Path.Combine(example, "web.config"), Path.Combine(Dir, "web.config"));
      File.Copy(Path.Combine(example, "Default.aspx"), Path.Combine(Dir, "Default.aspx"));
      File.Copy(Path.Combine(example, "App_Code", "Zone.cs"), Path.Combine(Dir, "App_Code", "Zone.cs"));
      File.Copy(Path.Combine(bin, "Test.aspx"), Path.Combine(Dir, "Test.aspx"));
      foreach (string dll in new[] {"DradeTia.dll", "Microsoft.SharePoint.dll"}) {
        File.Copy(Path.Combine(bin, dll), Path.Combine(Dir, "bin", dll));
      }
      // site.xml must exist before the host serves its first page.
      WriteList(Items());
      Start();
    }

    private void Start() {
      TcpListener free = new TcpListener(IPAddress.Loopback, 0);
      free.Start();
      // Takes a free port from the OS and maps it into 20000..39999, e.g. 54321 % 20000 + 20000 =
      // 34321.
      Port = ((IPEndPoint) free.LocalEndpoint).Port % 20000 + 20000;
      free.Stop();
      // example/run gets the port and the site folder as its arguments.
      run = Process.Start(new ProcessStartInfo("bash", Path.Combine(Root, "example", "run") + " " + Port + " " + Dir) {UseShellExecute = false});
      Stopwatch wait = Stopwatch.StartNew();
      while (true) {
        try {
          // The page is ready once its markup holds AETL; failing requests are retried every
          // second and rethrown only after 180 seconds.
          if (new User(this).Get("Test.aspx").Contains("AETL")) {
            return;
          }
        } catch (Exception) {
          if (wait.Elapsed.TotalSeconds > 180) {
            throw;
          }
        }
        Thread.Sleep(1000);
      }
    }

    private void Stop() {
      // Signals the run process with kill, then waits up to ten seconds for it to exit.
      Process.Start("kill", run.Id.ToString()).WaitForExit();
      run.WaitForExit(10000);
    }

    // stops the host and starts it again on the same site folder
    public void Restart() {
      // The site folder is kept, App_Data/InstallDates.txt included, so stored install dates
      // survive the restart.
      Stop();
      Start();
    }

    public int Port {get; private set;}

    // the list: [ID, Title, start, end, Location, Category, Author], dates relative to today
    public static string[][] Items() {
      // Item 2 falls on Tuesday of this week, item 3 forty days back and item 4 has an empty
      // Location; the checks rely on these four.
      return new[] {
        Item(1, "Standup", Today.AddHours(9), Today.AddHours(10), "Room A", "Meeting", "1;#Ann"),
        Item(2, "Course", Monday.AddDays(1).AddHours(8), Monday.AddDays(1).AddHours(12), "Room B", "Training", "2;#Bob"),
        Item(3, "Holiday", Today.AddDays(-40), Today.AddDays(-39), "Room A", "Holiday", "2;#Bob"),
        Item(4, "Review", Today.AddHours(14), Today.AddHours(15), "", "Meeting", "2;#Bob"),
      };
    }

    public static string[] Item(int id, string title, DateTime start, DateTime end, string location, string category, string author) {
      // Dates are written in the sortable "s" format, yyyy-MM-ddTHH:mm:ss.
      return new[] {id.ToString(), title, start.ToString("s"), end.ToString("s"), location, category, author};
    }

    public void WriteList(string[][] items) {
      // Builds the XML the SharePoint stubs read: one web at /sites/team, current user ID 1, and a
      // Calendar list with three views, only Meetings having a Where.
      string xml = "<Site><Web Name='' Url='/sites/team'><User ID='1' Name='Ann'/><List Title='Calendar'>"
        + "<View Title='All'><Query></Query></View>"
        + "<View Title=\"Ann's view\"><Query></Query></View>"
        + "<View Title='Meetings'><Query><Where><Eq><FieldRef Name='Category'/><Value Type='Text'>Meeting</Value></Eq></Where></Query></View>";
      foreach (string[] i in items) {
        // Derived columns: Rank = 10 - ID (item 1 gets 9), Progress = ID / 4.0 (item 2 gets 0.5),
        // Due two hours after the start.
        xml += "<Item ID='" + i[0] + "' Title='" + i[1] + "' EventDate='" + i[2] + "' EndDate='" + i[3] + "' Location='" + i[4]
          + "' Category='" + i[5] + "' Author='" + i[6] + "' Rank='" + (10 - int.Parse(i[0])) + "' Progress='" + int.Parse(i[0]) / 4.0
          + "' Due='" + DateTime.Parse(i[2]).AddHours(2).ToString("s") + "'/>";
      }
      // Replaces the whole file on each call.
      File.WriteAllText(Path.Combine(Dir, "App_Data", "site.xml"), xml + "</List></Web></Site>");
    }

    public void Dispose() {
      // Stops the host before deleting the folder it serves.
      Stop();
      Directory.Delete(Dir, true);
    }
  }

  // Reads the rendered timeline as a person would look at it.
  public static class Timeline {
    public static string PeriodTitle(string page) {
      // The first th with a colspan and a single-quoted style holds the period title, e.g. today's
      // long date in the day view.
      return Regex.Match(page, "<th colspan=\\d+ style='[^']*'>([^<]*)</th>").Groups[1].Value;
    }

    public static string[] Rows(string page) {
      // Group names are the AETLfirstcolumn cells, in page order.
      MatchCollection names = Regex.Matches(page, "<td class=AETLfirstcolumn[^>]*>([^<]*)</td>");
      string[] rows = new string[names.Count];
      for (int i = 0; i < rows.Length; i++) {
        rows[i] = names[i].Groups[1].Value;
      }
      return rows;
    }

    // where the bar whose tooltip holds the text stands in the group's row: "unit,cell" (cell within the unit), or ""
    public static string Bar(string page, string group, string text) {
      // The group's slice runs from its name cell to the next group's first cell, or to </tbody>
      // for the last group.
      int start = page.IndexOf(">" + group + "</td>");
      if (start < 0) {
        return "";
      }
      int end = page.IndexOf("<td class=AETLfirstcolumn", start);
      if (end < 0) {
        end = page.IndexOf("</tbody>", start);
      }
      // Splits at each unit cell, AETLcell or AETLqcell, .? allowing a quote before the class;
      // piece 0 is the text before the first unit, hence u - 1.
      string[] units = Regex.Split(page.Substring(start, end - start), "<td class=.?AETLq?cell");
      for (int u = 1; u < units.Length; u++) {
        int cell = 0;
        foreach (Match td in Regex.Matches(units[u], "<td ([^>]*)>")) {
          // The text is used as a regex fragment; each td passed adds its colspan, or 1, so a bar
          // after a colspan=4 td in the third unit gives "2,4".
          if (Regex.IsMatch(td.Value, "title='[^']*" + text)) {
            return (u - 1) + "," + cell;
          }
          Match span = Regex.Match(td.Value, "colspan=(\\d+)");
          cell += span.Success ? int.Parse(span.Groups[1].Value) : 1;
        }
      }
      return "";
    }
  }

  /// <summary>
  /// Binds Site to the collection name, so xUnit creates one Site for all classes in the collection
  /// and disposes it after them.
  /// </summary>
  [CollectionDefinition("site")]
  public class SiteCollection : ICollectionFixture<Site> {
  }

  // One browser: keeps its cookies (the session) and posts the page back as a click would.
  public class User {
    private readonly HttpClient http;
    private readonly Site site;
    /// <summary>
    /// The last page returned; PostBack reads its view state.
    /// </summary>
    public string Page = "";
    /// <summary>
    /// The URL of the last Get; PostBack posts to it.
    /// </summary>
    private string url;

    public User(Site site) {
      this.site = site;
      // Each User has its own cookie container, so two User objects are two sessions.
      http = new HttpClient(new HttpClientHandler {CookieContainer = new CookieContainer()});
      http.DefaultRequestHeaders.Add("User-Agent", "Mozilla/5.0 (X11; Linux x86_64) Chrome/120.0");
      http.Timeout = TimeSpan.FromSeconds(180);
    }

    public string Get(string path) {
      url = "http://127.0.0.1:" + site.Port + "/" + path;
      // Blocks on Result; a failing request throws, which Start's polling catches.
      Page = http.GetStringAsync(url).Result;
      return Page;
    }

    // posts the form back with the given fields, e.g. "tl1$AEcalnext.x=1&tl1$AEcalnext.y=1"
    public string PostBack(string fields) {
      // Only __VIEWSTATE is carried over from the page; if the page has none, an empty value is
      // posted.
      string viewState = Regex.Match(Page, "id=\"__VIEWSTATE\" value=\"([^\"]*)\"").Groups[1].Value;
      string body = "__VIEWSTATE=" + Uri.EscapeDataString(viewState) + "&" + fields;
      HttpResponseMessage response = http.PostAsync(url, new StringContent(body, System.Text.Encoding.UTF8, "application/x-www-form-urlencoded")).Result;
      // The reply becomes the new Page, so postbacks chain one after another.
      Page = response.Content.ReadAsStringAsync().Result;
      return Page;
    }
  }
}
