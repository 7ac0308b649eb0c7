/*
 * Renders the items of a SharePoint list as a timeline grid, with one row per group of items and
 * one column per hour, day, week or month of the shown period, plus navigation buttons, optional
 * view tabs, a category legend and a hidden print copy. CreateChildControls parses the
 * pipe-separated Options string, restores the current view and date from the session or ViewState,
 * and adds the buttons whose click handlers shift curView and curDate. OnPreRender queries,
 * filters and groups the items; for each group FillArr writes encoded event strings into a slot
 * array, which FillTheRow merges into table cells. RenderContents writes the built markup, saves
 * view and date to the session, and emits the styles and scripts that the cells' onclick handlers
 * call. Within a request these steps share state through instance fields such as curView, curDate,
 * date1, date2 and the output strings, so they depend on this order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Xml.Serialization;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Administration;

namespace DradeTia {
  /// <summary>
  /// Each property below only wraps a protected backing field; Personalizable makes the framework
  /// persist its value per web part instance, and the lifecycle overrides further down read the
  /// fields directly on every request.
  /// </summary>
  public class BrabeLio : System.Web.UI.WebControls.WebParts.WebPart {

    // Web part properties

    protected string _SiteName = "";
    [WebDescription("Enter the name of the site"),
    WebDisplayNameAttribute("Site Name"),
    Personalizable()]
    [WebBrowsable(true)]
    public string SiteName {
      get {return _SiteName;}
      set {_SiteName = value;}
    }

    protected string _ListName = "";
    [WebDescription("Enter the name of the calendar"),
    WebDisplayName("Calendar Name"),
    Personalizable()]
    [WebBrowsable(true)]
    public string ListName {
      get {return _ListName;}
      set {_ListName = value;}
    }

    protected string _ViewName = "";
    [WebDescription("Enter the optional name of the View"),
    WebDisplayName("View Name"),
    Personalizable()]
    [WebBrowsable(true)]
    public string ViewName {
      get {return _ViewName;}
      set {_ViewName = value;}
    }

    protected string _GroupBy = "";
    [WebDescription("Enter the group column"),
    WebDisplayName("Group By"),
    Personalizable()]
    [WebBrowsable(true)]
    public string GroupBy {
      get {return _GroupBy;}
      set {_GroupBy = value;}
    }

    protected string _Category = "";
    [WebDescription("optionally enter the name of the Calendar column to be used for the Category"),
    WebDisplayName("Category Column"),
    Personalizable()]
    [WebBrowsable(true)]
    public string Category {
      get {return _Category;}
      set {_Category = value;}
    }

    protected string _CategoryColors = "";
    [WebDescription("Enter the desired Category color codings"),
    WebDisplayName("Category Colors"),
    Personalizable()]
    [WebBrowsable(true)]
    public string CategoryColors {
      get {return _CategoryColors;}
      set {_CategoryColors = value;}
    }

    protected string _PropertyFilter = "";
    [WebDescription("Enter the optional Property Filter expression for filtering"),
    WebDisplayName("Property Filter"),
    Personalizable()]
    [WebBrowsable(true)]
    public string PropertyFilter {
      get {return _PropertyFilter;}
      set {_PropertyFilter = value;}
    }

    /// <summary>
    /// CreateChildControls turns this into curView as 3 minus the enum value, so the enum order
    /// matters: Month 0 gives 3, Week 1 gives 2, Day 2 gives 1, while Year 3 gives 0 and Quarter 4
    /// gives -1, which are then remapped to 4 and 5.
    /// </summary>
    protected Views _DefaultView = 0;
    [WebDescription("choose the startup calendar view"),
    WebDisplayName("Default View"),
    Personalizable()]
    [WebBrowsable(true)]
    public Views DefaultView {
      get {return _DefaultView;}
      set {_DefaultView = value;}
    }

    /// <summary>
    /// StartHour and EndHour bound the hours of the day, week and month views. The day view uses
    /// them directly as the first index of the slot array, and the week view multiplies them by
    /// four, so values outside 0..23 fall outside the hours FillArr writes. With the defaults 7 and
    /// 18 the day view has 12 hour columns, the week view 45 quarter-hour cells per day and the
    /// month view 12 hour cells per day.
    /// </summary>
    protected int _StartHour = 7;
    [WebDescription("Enter the start hour of day (0..23)"),
    WebDisplayName("Day Start Hour"),
    Personalizable()]
    [WebBrowsable(true)]
    public int StartHour {
      get {return _StartHour;}
      set {_StartHour = value;}
    }

    protected int _EndHour = 18;
    [WebDescription("Enter the end hour of day (0..23)"),
    WebDisplayName("Day End Hour"),
    Personalizable()]
    [WebBrowsable(true)]
    public int EndHour {
      get {return _EndHour;}
      set {_EndHour = value;}
    }

    /// <summary>
    /// Only the day view header uses this: each hour column is formatted with the pattern "h tt"
    /// instead of "HH:00", so hour 13 shows as "1 PM" in an English culture.
    /// </summary>
    protected bool _AmPm = true;
    [WebDescription("switch from military to AM/PM time format"),
    WebDisplayName("Use AM/PM time format"),
    Personalizable()]
    [WebBrowsable(true)]
    public bool AmPm {
      get {return _AmPm;}
      set {_AmPm = value;}
    }

    /// <summary>
    /// When set, the week view has 5 units instead of 7; since the week period starts on curDate,
    /// the first five days of the week are shown and the last two slot-array rows are never
    /// rendered.
    /// </summary>
    protected bool _HideWeekend = true;
    [WebDescription("display or hide the weekends in the week calendar"),
    WebDisplayName("Hide Weekends"),
    Personalizable()]
    [WebBrowsable(true)]
    public bool HideWeekend {
      get {return _HideWeekend;}
      set {_HideWeekend = value;}
    }

    /// <summary>
    /// A group's row is skipped when none of its items overlaps the period, which FillArr signals
    /// through arrFilled.
    /// </summary>
    protected bool _HideEmptyRows = false;
    [WebDescription("display or hide the rows with no events within the selected time period"),
    WebDisplayName("Hide Empty Rows"),
    Personalizable()]
    [WebBrowsable(true)]
    public bool HideEmptyRows {
      get {return _HideEmptyRows;}
      set {_HideEmptyRows = value;}
    }

    /// <summary>
    /// Rows with an odd row counter get the #f4f4f4 variants of the cell, today and weekend styles
    /// built in OnPreRender.
    /// </summary>
    protected bool _AlternateRowColors = false;
    [WebDescription("turn on/off alternating row colors"),
    WebDisplayName("Alternating Row Colors"),
    Personalizable()]
    [WebBrowsable(true)]
    public bool AlternateRowColors {
      get {return _AlternateRowColors;}
      set {_AlternateRowColors = value;}
    }

    /// <summary>
    /// Adds a third header row in the week view only, with one small table per day listing every
    /// hour from StartHour to EndHour.
    /// </summary>
    protected bool _ShowHourMarkers = false;
    [WebDescription("turn on/off the hour ruler in the week view"),
    WebDisplayName("Show Day View Hour Ruler"),
    Personalizable()]
    [WebBrowsable(true)]
    public bool ShowHourMarkers {
      get {return _ShowHourMarkers;}
      set {_ShowHourMarkers = value;}
    }

    /// <summary>
    /// The legend lists each name and color parsed from CategoryColors; RenderContents also forces
    /// it on for a tile view when a Category column is set and turns it off when the query string
    /// has legend=0.
    /// </summary>
    protected bool _ShowFreeBusyLegend = true;
    [WebDescription("display or hide the Category legend at the bottom"),
    WebDisplayName("Show Category Legend"),
    Personalizable()]
    [WebBrowsable(true)]
    public bool ShowFreeBusyLegend {
      get {return _ShowFreeBusyLegend;}
      set {_ShowFreeBusyLegend = value;}
    }

    /// <summary>
    /// Turns on the new-item dialog URL built in OnPreRender, the 'add new item' link (unless the
    /// newitemlink option is "0") and the clickable empty slots of the day view.
    /// </summary>
    protected bool _AddNewItem = false;
    [WebDescription("display or hide the 'Add new Calendar Item' link"),
    WebDisplayName("Show 'Add New Item' Button"),
    Personalizable()]
    [WebBrowsable(true)]
    public bool AddNewItem {
      get {return _AddNewItem;}
      set {_AddNewItem = value;}
    }

    /// <summary>
    /// Adds a client-only print button and makes RenderContents emit the hidden print copy and the
    /// printAETL script it calls.
    /// </summary>
    protected bool _PrintButton = false;
    [WebDescription("display or hide the 'Print' button"),
    WebDisplayName("Show 'Print' Button"),
    Personalizable()]
    [WebBrowsable(true)]
    public bool PrintButton {
      get {return _PrintButton;}
      set {_PrintButton = value;}
    }

    /// <summary>
    /// Template whose {Column} placeholders OnPreRender replaces with the item's field values; it
    /// is used when no extracolumn option is set, and the tooltip option fills it when this is
    /// empty.
    /// </summary>
    protected string _Tooltip = "";
    [WebDescription("optionally display a custom tooltip"),
    WebDisplayName("Tooltip Template"),
    Personalizable()]
    [WebBrowsable(true)]
    public string Tooltip {
      get {return _Tooltip;}
      set {_Tooltip = value;}
    }

    /// <summary>
    /// RenderContents replaces {date} with today's short date and {time} with the current long time
    /// before writing it under the calendar.
    /// </summary>
    protected string _Footer = "";
    [WebDescription("optionally display a custom web part footer"),
    WebDisplayName("Footer"),
    Personalizable()]
    [WebBrowsable(true)]
    public string Footer {
      get {return _Footer;}
      set {_Footer = value;}
    }

    /// <summary>
    /// Semicolon list of 14 UI strings in the order of buttonLit in CreateChildControls; a trailing
    /// "/dayformat=pattern" sets the week view day header format instead.
    /// </summary>
    protected string _Localization = "";
    [WebDescription("Enter the localized UI strings"),
    WebDisplayName("Localization"),
    Personalizable()]
    [WebBrowsable(true)]
    public string Localization {
      get {return _Localization;}
      set {_Localization = value;}
    }

    /// <summary>
    /// Minutes between automatic page reloads. The value 9998 makes CreateChildControls,
    /// OnPreRender and RenderContents skip all work and render only a disabled notice, and 9999
    /// suppresses the reload script.
    /// </summary>
    protected int _PageReload = 0;
    [WebDescription("Enter the page refresh interval in minutes (0 = no page refresh)"),
    WebDisplayName("Page Refresh Interval"),
    Personalizable()]
    [WebBrowsable(true)]
    public int PageReload {
      get {return _PageReload;}
      set {_PageReload = value;}
    }

    /// <summary>
    /// When above zero, the queried item collection is kept in HttpRuntime.Cache for this many
    /// minutes under a key built from site, list and view names, so all parts and users with the
    /// same key share it.
    /// </summary>
    protected int _CacheDuration = 0;
    [WebDescription("Enter the cache retention time in minutes"),
    WebDisplayName("Cache Retention Time"),
    Personalizable()]
    [WebBrowsable(true)]
    public int CacheDuration {
      get {return _CacheDuration;}
      set {_CacheDuration = value;}
    }

    /// <summary>
    /// Pipe-separated "name=value" entries with case-insensitive names, parsed in
    /// CreateChildControls; unknown names are ignored and entries without '=' get an empty value.
    /// </summary>
    protected string _Options = "";
    [WebDescription("Enter any additional optional web part options as needed"),
    WebDisplayName("Options"),
    Personalizable()]
    [WebBrowsable(true)]
    public string Options {
      get {return _Options;}
      set {_Options = value;}
    }

    protected string _LicenseKey = "";
    [WebDescription("Enter your Product License Key"),
    WebDisplayName("License Key"),
    Personalizable()]
    [WebBrowsable(true)]
    public string LicenseKey {
      get {return _LicenseKey;}
      set {_LicenseKey = value;}
    }

    /// <summary>
    /// Hidden from the editor; OnPreRender sets it on first use and counts the 30 evaluation days
    /// from it.
    /// </summary>
    protected DateTime _InstallDate;
    [WebDisplayName("Install Date"),
    Personalizable()]
    [WebBrowsable(false)]
    public DateTime InstallDate {
      get {return _InstallDate;}
      set {_InstallDate = value;}
    }

    /// <summary>
    /// The numeric order of these members is relied upon by the default-view mapping in
    /// CreateChildControls.
    /// </summary>
    public enum Views {Month, Week, Day, Year, Quarter}

    // helper variables
    private string lit = ""; // output builder
    private string dmp = ""; // debug data dump
    private string lic = ""; // license nag
    private int curView = 2; // 1..day, 2..week, 3..month, 4..year, 5..quarter
    /// <summary>
    /// Keys built from the part's Title in CreateChildControls; the session entries under them are
    /// shared by any parts with the same Title.
    /// </summary>
    private string vsCurView = "";
    private string vsCurDate = "";
    private string vsAnyView = "";
    /// <summary>
    /// Static, so it is shared by all instances in the application domain and keeps counting across
    /// requests; instanceID therefore depends on how many parts have been created since startup.
    /// </summary>
    private static int AETLInstanceCounter = 0;

    /// <summary>
    /// Set to 1 while evaluation days remain and 0 afterwards by OnPreRender; RenderContents checks
    /// it before rendering the calendar.
    /// </summary>
    private int Licensed;
    private bool trace;
    private DateTime curDate;
    private LiteralControl calendarBox;
    /// <summary>
    /// Number of columns of the current view: hours in the day view, days in week and month, 12
    /// months in the year view and 13 weeks in the quarter view.
    /// </summary>
    private int nUnits;
    /// <summary>
    /// date1 and date2 are the first and last instant of the shown period; FillArr keeps only items
    /// overlapping them and clamps item dates to them.
    /// </summary>
    private DateTime date1;
    private DateTime date2;
    /// <summary>
    /// Number of sub-cells per unit used as the divisor for cell width percentages: quarter hours
    /// in the week view, hours in the month view and 4 week slots in the year view.
    /// </summary>
    private int nCells;
    /// <summary>
    /// Set only at the end of a successful OnPreRender; while false RenderContents writes the
    /// collected messages instead of the controls.
    /// </summary>
    private bool noErrors;
    private bool overrideDateFilter;
    /// <summary>
    /// Indexes used: 0 name header, 1 week title, 2 all-day text, 3 add-item link, 4 new-item
    /// dialog title, 5 to 9 button tooltips, 10 print, 11 details dialog title, 12 quarter tooltip
    /// and title, 13 week-number prefix.
    /// </summary>
    private string[] localeString;

    private string cellStyAlt = "";
    private string weekendSty = "";
    private string weekendStyAlt = "";
    private string todaySty = "";
    private string todayStyAlt = "";
    /// <summary>
    /// catNames and catColors are filled in parallel from CategoryColors, so the same index gives a
    /// category's name and color; that index is the first field of each encoded event string.
    /// </summary>
    private ArrayList catColors = new ArrayList();
    private ArrayList catNames = new ArrayList();
    private ArrayList catValues = new ArrayList();

    public static string licenseInfo = "";
    /// <summary>
    /// Read once from the assembly metadata when the type is first used.
    /// </summary>
    public static string productversion = typeof(BrabeLio).Assembly.GetName().Version.ToString();

    private string mit = ""; // row markup

    private string cssStyle = "";
    private string headerStyle = "";
    private string cellStyle = "";
    private string nameHeaderStyle = "";
    private string dayHeaderStyle = "";
    private string detailsViewURL = "";
    private string useDetailView = "1";
    private string extraColumn = "";
    private string tooltipTemplate = "";
    private string boxHeight = "";
    private string emptyGroup = "";
    private string minWidth = "18px";
    /// <summary>
    /// Numeric part of minWidth, used by the month view to size the info text box.
    /// </summary>
    private int cellMinWidth = 18;
    private string traceCalID = "";
    private string newFormTemplate = "";
    private string newFormUrl = "";
    private string customStartTime = "";
    private string customEndTime = "";
    private string viewScope = "";
    private string dayUrlParameter = "date";
    private string wpHeader = "";
    private string sourceUrl = "";
    private string sortGroupsBy = "";
    private string overlap = "Month";
    private int nbrYears = 1;
    private string scrollMargin = "";
    private string scrollBarWidth = "800";
    private bool checkEventType = true;
    private string yearOverlap = "year";
    private string groupHeaderStyle = "";
    private string prt = "";
    private string prtRow = "";
    private string prtHeader = "{date}";
    private bool tooltipShowLocation = true;
    private string weekViewDayHeaderFormat = "ddd, dd MMM";
    private string layoutPath = "/_layouts/";
    private string lookupTemplate = "";
    private string lookupWidth = "";
    private string detailViewTemplate = "";
    /// <summary>
    /// Placed between the display form URL plus Source parameter and the item ID, giving links such
    /// as "…?Source=…&amp;ID=5".
    /// </summary>
    private string dvID = "&ID=";
    /// <summary>
    /// Counter value mod 99, used to give the page reload function of each instance a distinct
    /// name.
    /// </summary>
    private int instanceID = 0;
    private string editFormTemplate = "";
    private string editFormUrl = "";
    private int SPVersion = 0;
    private string weekendColor = " #f0f0f0";
    private string todayColor = "#ffffcc";
    private string infoColumn = "Title";
    /// <summary>
    /// Field of the encoded event string shown as info text: 2 is the subject, and the infocolumn
    /// option switches it to 9, the value of the chosen column.
    /// </summary>
    private int infoColumnIndex = 2;
    private string category = "";
    /// <summary>
    /// First month of the year view; the option value 0 means the current month.
    /// </summary>
    private int yearStartMonth = 1;
    /// <summary>
    /// Stage marker updated as OnPreRender, FillArr and FillTheRow progress, and appended to the
    /// error message so a failure shows where it happened, such as 20 when the list is not found.
    /// </summary>
    private int reason = 0;
    private Label addNewLink = null;
    private string firstColumnWidth = "";
    private string viewTabs = "";
    private string selViewName = "";
    private string tabCss = "font-size:12px;cursor:pointer;padding:5px 15px;color:#444;min-width:100px;border-right:4px solid white;text-align:center;";
    private string activeTab = "background:#0078d7 !important;color:white !important";
    private string activeTabText = "";
    private string tabViewState = "";
    /// <summary>
    /// Zero-based quarter of curDate, 0 to 3, set by OnPreRender for the quarter view title and
    /// FillArr's quarter start.
    /// </summary>
    private int quarter = 3;
    private bool hasQuarterview = true;
    private bool tooltipUseExtraColumn = false;
    private bool sessionState = true;
    private bool isDisabled = false;
    private bool todaySuppress = false;
    private bool showWeekdayNames = false;
    private bool fulltrace = false;
    private bool customList = false;
    private bool isListAuthor = false;
    private bool showInfo = false;
    private int showInfoTopMargin = 0;
    private bool scrollBar = false;
    private bool includeEndDate = false;
    private bool invariantHeader = false;
    private bool statusBarOnTop = false;
    private uint rowLimit = 0;
    private bool showGroupHeaders = false;
    private bool groupIsLookup = false;
    private bool suppressNewItemLink = false;
    private bool useReservations = false;
    private bool cloneTopRow = false;
    private bool editOwn = false;
    private int SPBuild = 0;
    /// <summary>
    /// Reset per group before its items are written; FillArr sets it when an item overlaps the
    /// period or empty reservation slots are filled.
    /// </summary>
    private bool arrFilled = false;
    private bool verticalScroll = false;
    private int verticalRows = 0;
    /// <summary>
    /// Rows rendered so far, compared with verticalRows in RenderContents to decide whether the
    /// header leaves room for a scrollbar.
    /// </summary>
    private int nbrRows = 0;
    private bool isTile = false;
    private bool isSPFx = false;
    private bool colorGradient = false;
    private bool hasViewTabs = false;
    private string[] Vnames; // tab header names (view tabs)
    private bool viewChanged = false;
    private string imagePath = "";
    private int weekNumbers = 0;
    private int rowCnt = 0;
    /// <summary>
    /// Invariant-style decimal point for the quarter view width percentages, so cultures using a
    /// decimal comma still produce valid HTML widths.
    /// </summary>
    private NumberFormatInfo nfi;
    private string myConnField = "";
    private bool datefix = false;
    private bool tooltipDateOnly = false;

    private IWebPartField myProvider = null;
    private List<IFilterValues> filterProviders = new List<IFilterValues>();

    // WP Personalization settings dialog
    public override EditorPartCollection CreateEditorParts() {
      ArrayList editorParts = new ArrayList();
      MyEditor editorPart = new MyEditor();
      editorPart.ID = this.ID + "_editorPart";
      editorParts.Add(editorPart);
      return new EditorPartCollection(editorParts);
    }

    // Consumer callback listener

    private void ReceiveField(object objField) {
      // Callback handed to the field provider; the received value is stored for OnPreRender, which
      // substitutes it for {0} in the property filter. A value that is not a string makes the cast
      // throw.
      dmp += "<li>ReceiveField";
      if (objField != null) {
        myConnField = (string) objField;
        dmp += "<li>Connection Value=" + myConnField;
      }
    }

    /// <summary>
    /// Maps a month 1..12 to the first month of its quarter, e.g. 5 gives 4 and 11 gives 10.
    /// </summary>
    private int quarterMonth(int month) {
      // start month of current quarter
      int qm = 10;
      if (month < 4) {
        qm = 1;
      } else if (month < 7) {
        qm = 4;
      } else if (month < 10) {
        qm = 7;
      }
      return qm;
    }

    private int weekOfYear(DateTime day) {
      // week number, weeks starting on Monday, the first one holding four days of the year
      return CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(day,CalendarWeekRule.FirstFourDayWeek,DayOfWeek.Monday);
    }

    [ConnectionConsumer("Field")]
    public void SetConnectionInterface(IWebPartField provider) {
      // Keeps the provider and asks it for its value through ReceiveField.
      myProvider = provider;
      dmp += "<li>SetConnectionInterface";
      provider.GetFieldValue(new FieldCallback(ReceiveField));
    }

    //Consumer callback listener (new Filter Connection)

    [ConnectionConsumer("Filter Values", "BrabeLioFilterValuesProvider", AllowsMultipleConnections = true)]
    public void SetConsumerFilterConnection(IFilterValues filterProvider) {
      // Registers each connected filter provider and declares nine consumer parameters named
      // "Filter Value {1}" to "Filter Value {9}"; OnPreRender later uses the number in a
      // provider's parameter name as the placeholder it replaces in the property filter. Providers
      // are added even when null, and OnPreRender skips those.
      dmp += "<li>Set Consumer Filter Connection, Set Consumer Parameters (IFilterValues)";
      filterProviders.Add(filterProvider);
      if (filterProvider != null) {
        //Indicate that this Web Part has 9 Consumer parameters.
        List<ConsumerParameter> consumerParameters = new List<ConsumerParameter>();
        for (int i =1; i <= 9; i++) {
        consumerParameters.Add(new ConsumerParameter("Filter Value {" + i + "}", ConsumerParameterCapabilities.SupportsSingleValue | ConsumerParameterCapabilities.SupportsMultipleValues | ConsumerParameterCapabilities.SupportsAllValue));      
        }
        filterProvider.SetConsumerParameters(new ReadOnlyCollection<ConsumerParameter>(consumerParameters));
      }
    }

    protected override void OnLoad(EventArgs e) {
      base.OnLoad(e);
      // AEdisabled=1 in the query string or a title ending in "/disabled" turns the part off;
      // CreateChildControls checks the same condition and RenderContents then writes nothing.
      if (this.Page.Request.QueryString["AEdisabled"] == "1" || this.Title.EndsWith("/disabled")) {
        return;
      }
      dmp += "<li><b>OnLoad</b>"; // dump
      SPVersion = SPFarm.Local.BuildVersion.Major;
      string browserUserAgent = (System.Web.HttpContext.Current.Request.UserAgent ?? "").ToLower();
      dmp += "<br>UA=" + browserUserAgent;
      // Only on SharePoint major version 14, with a scrollbar option set, a non-Chrome user agent
      // and no "IE10=0" in Options, the page header gets an X-UA-Compatible meta tag as its first
      // element, switching older Internet Explorer into IE10 mode.
      if (SPVersion == 14 && _Options.Contains("scrollbar=") && !browserUserAgent.Contains("chrome/") && !_Options.Contains("IE10=0")) {
        dmp += "<br>setting IE10 Mode..";
        HtmlMeta meta = new HtmlMeta();
        meta.HttpEquiv = "X-UA-Compatible";
        meta.Content = "IE=10";
        this.Page.Header.Controls.AddAt(0,meta);
      }

    }

    /// <summary>
    /// Runs on postback after CreateChildControls restored curView and curDate, so it steps from
    /// the restored date, and OnPreRender then builds the period from the new value. The step
    /// depends on the view, e.g. in the week view a Monday start moves back 7 days to the previous
    /// Monday.
    /// </summary>
    private void prevButton_Click(object sender, ImageClickEventArgs e) {
      if (curView == 1) {
        curDate = curDate.AddDays(-1);
      } else if (curView == 2) {
        curDate = curDate.AddDays(-7);
      } else if (curView == 3) {
        curDate = curDate.AddMonths(-1);
      } else if (curView == 4) {
        curDate = curDate.AddYears(-1);
      } else if (curView == 5) {
        curDate = curDate.AddMonths(-3);
      }
      if (trace)
      dmp += "<li>prevButton=" + curDate;
      // Stored as a short date string in the current culture and read back with DateTime.Parse on
      // the next postback, so both requests need the same culture.
      this.ViewState[vsCurDate] = curDate.ToShortDateString();
      overrideDateFilter = true;
    }

    /// <summary>
    /// Mirror of prevButton_Click, stepping forward by the same unit of the current view.
    /// </summary>
    private void nextButton_Click(object sender, ImageClickEventArgs e) {
      if (curView == 1) {
        curDate = curDate.AddDays(1);
      } else if (curView == 2) {
        curDate = curDate.AddDays(7);
      } else if (curView == 3) {
        curDate = curDate.AddMonths(1);
      } else if (curView == 4) {
        curDate = curDate.AddYears(1);
      } else if (curView == 5) {
        curDate = curDate.AddMonths(3);
      }
      if (trace)
      dmp += "<li>nextButton=" + curDate;
      this.ViewState[vsCurDate] = curDate.ToShortDateString();
      overrideDateFilter = true;
    }

    private void dayView_Click(object sender, ImageClickEventArgs e) {
      // Switches to the day view for today regardless of the date shown before.
      curView = 1;
      curDate = DateTime.Today;
      this.ViewState[vsCurDate] = curDate.ToShortDateString();
      this.ViewState[vsCurView] = 1;
      this.ViewState[vsAnyView] = "yes";
      if (trace)
      dmp += "<li>DayView clicked:" + curDate;
    }

    private void nowView_Click(object sender, ImageClickEventArgs e) {
      if (curView == 1) {
        // Jumps to the start of the period containing today for the current view without changing
        // the view. In the week view, a Wednesday (DayOfWeek 3) gives AddDays(-2), the Monday of
        // that week.
        curDate = DateTime.Today;
      } else if (curView == 2) {
        curDate = DateTime.Today.AddDays(1-(int) DateTime.Today.DayOfWeek);
      } else if (curView == 3) {
        curDate = new DateTime(DateTime.Today.Year,DateTime.Today.Month,1,0,0,0);
      } else if (curView == 4) {
        curDate = new DateTime(DateTime.Today.Year,1,1,0,0,0);
      } else if (curView == 5) {
        int currentQuarter = quarterMonth(DateTime.Today.Month);
        curDate = new DateTime(DateTime.Today.Year,currentQuarter,1,0,0,0);
      }
      this.ViewState[vsAnyView] = "yes";
      this.ViewState[vsCurDate] = curDate.ToShortDateString();
      if (trace)
      dmp += "<li>NowView clicked:" + curDate;
      overrideDateFilter = true;
    }

    private void weekView_Click(object sender, ImageClickEventArgs e) {
      curView = 2;
      // Switches to the week view and to the Monday of the current week, computed from DayOfWeek
      // as in nowView_Click.
      curDate = DateTime.Today.AddDays(1-(int) DateTime.Today.DayOfWeek);
      this.ViewState[vsCurDate] = curDate.ToShortDateString();
      this.ViewState[vsCurView] = 2;
      this.ViewState[vsAnyView] = "yes";
      overrideDateFilter = true;
      if (trace)
      dmp += "<li>WeekView clicked:" + curDate;
    }

    private void monthView_Click(object sender, ImageClickEventArgs e) {
      curView = 3;
      // Keeps the year and month of the date shown before, moving to its first day, so a week
      // starting on the 28th opens that month.
      curDate = new DateTime(curDate.Year,curDate.Month,1,0,0,0);
      this.ViewState[vsCurDate] = curDate.ToShortDateString();
      this.ViewState[vsCurView] = 3;
      this.ViewState[vsAnyView] = "yes";
      overrideDateFilter = true;
      if (trace)
      dmp += "<li>MonthView clicked:" + curDate;
    }

    private void yearView_Click(object sender, ImageClickEventArgs e) {
      curView = 4;
      // Keeps the year of the shown date but starts at yearStartMonth, so with yearStartMonth 4
      // the view runs from April of that year to March of the next.
      curDate = new DateTime(curDate.Year,yearStartMonth,1,0,0,0);
      this.ViewState[vsCurDate] = curDate.ToShortDateString();
      this.ViewState[vsCurView] = 4;
      this.ViewState[vsAnyView] = "yes";
      overrideDateFilter = true;
      if (trace)
      dmp += "<li>YearView clicked:" + curDate;
    }

    private void quarterView_Click(object sender, ImageClickEventArgs e) {
      curView = 5;
      // Unlike the month and year buttons, the quarter button always uses today's quarter, not the
      // shown date.
      int currentQuarter = quarterMonth(DateTime.Today.Month);
      curDate = new DateTime(DateTime.Today.Year,currentQuarter,1,0,0,0);
      this.ViewState[vsCurDate] = curDate.ToShortDateString();
      this.ViewState[vsCurView] = 5;
      this.ViewState[vsAnyView] = "yes";
      overrideDateFilter = true;
      if (trace)
      dmp += "<li>QuarterView clicked:" + curDate;
    }

    /// <summary>
    /// Builds the controls and restores view state; ASP.NET may call it before the postback event
    /// handlers, which rely on curView and curDate being set here.
    /// </summary>
    protected override void CreateChildControls() {

      isDisabled = this.Page.Request.QueryString["AEdisabled"] == "1" || this.Title.EndsWith("/disabled");
      if (isDisabled) {
        return;
      }
      // 9998 in PageReload skips all control creation; RenderContents then writes only a disabled
      // notice.
      if (_PageReload == 9998) {
        return;
      }
      base.CreateChildControls();
      dmp += "<li><b>CreateChildControls</b>"; // dump
      // Incremented once per call, so a part whose controls are created again in the same request
      // counts twice.
      AETLInstanceCounter ++;
      instanceID = AETLInstanceCounter % 99;   // counter of Timeline instances on a page, mod 99
      dmp += "<li>Instance=" + instanceID;
      SPVersion = SPFarm.Local.BuildVersion.Major;
      SPBuild = SPFarm.Local.BuildVersion.Build;
      dmp += "<li>SP Version=" + SPVersion + "|Build=" + SPBuild;
      // "wp" in the query string marks a tile view and a non-empty "ifr" marks hosting inside an
      // iframe; both change rendering later.
      isTile = (HttpContext.Current.Request.QueryString["wp"] != null);
      isSPFx = (!string.IsNullOrEmpty(this.Page.Request.QueryString["ifr"]));

      // formats
      headerStyle = ConfigurationSettings.AppSettings["AETL_HeaderStyle"];
      // Style precedence: built-in default, replaced by the AETL_* appSettings value, replaced
      // again by the matching entry in Options, which is parsed below.
      if (string.IsNullOrEmpty(headerStyle)) {
        headerStyle = "background-color:black;border-left:1px solid black;border-right:1px solid black;color:white;text-align:center;height:28px";
        if (SPVersion < 15) {
          headerStyle += ";font-weight:bold";
        }
      }
      cellStyle = ConfigurationSettings.AppSettings["AETL_CellStyle"];
      if (string.IsNullOrEmpty(cellStyle)) {
        cellStyle = "border-right:1px solid silver;border-bottom:1px solid gray";
      }
      nameHeaderStyle = ConfigurationSettings.AppSettings["AETL_NameHeaderStyle"];
      dayHeaderStyle = ConfigurationSettings.AppSettings["AETL_DayHeaderStyle"];
      if (string.IsNullOrEmpty(dayHeaderStyle)) {
        dayHeaderStyle = "background-color:#50C0FF; color:#404040; border-right:1px solid gray; border-bottom:1px solid blue; text-align:center; font-weight:normal";
      }

      // parse options

      string[] options = _Options.Split('|');
      string val = "";
      // Each entry is split at its first '=', so "css=a=b" gives the name "css" and the value
      // "a=b"; the switch compares the lower-cased name.
      for (int i=0;i < options.Length;i++) {

        string nam = options[i];

        val = "";
        int delim = nam.IndexOf("=");
        if (delim > 0) {
          val = nam.Substring(delim+1);
          nam = nam.Substring(0,delim);
        }

        switch (nam.ToLower()) {
          case "trace":
            trace = (val == "1" || val == "2");
            fulltrace = (val == "2"); break;
          case "todaycolor":
            todayColor = val;  break; 
          case "weekendcolor":
            weekendColor = val;  break;
          case "headerstyle":
            headerStyle = val; break;
          case "nameheaderstyle":
            nameHeaderStyle = val; break;
          case "dayheaderstyle":
            dayHeaderStyle = val; break;
          case "cellstyle":
            cellStyle = val; break;
          case "detailview":
            useDetailView = val; break;
          case "detailviewtemplate":
            detailViewTemplate = val; break;
          case "extracolumn":
            extraColumn = val; break;
          case "tooltip":
            tooltipTemplate = val;
            tooltipUseExtraColumn = (val == "extracolumn"); break;
          case "todaysuppress":
            todaySuppress = (val == "1"); break;
          case "dayofweek":
            showWeekdayNames = (val == "1"); break;
          case "boxheight":
            boxHeight = val; break;
          case "minwidth":
            // "24px" gives a cellMinWidth of 24; a value that is not a number after removing "px"
            // makes int.Parse throw, and nothing in this method catches it.
            minWidth = val; cellMinWidth = int.Parse(minWidth.Replace("px","")); break;
          case "emptygroup":
            emptyGroup = val; break;
          case "newform":
            newFormTemplate = val; break;
          case "editform":
            editFormTemplate = val; break;
          case "traceid":
            traceCalID = val; break;
          case "starttime":
            customStartTime = val; break;
          case "endtime":
            customEndTime = val; break;
          case "scope":
            viewScope = val; break;
          case "urldate":
            dayUrlParameter = val; break;
          case "customlist":
            customList = (val == "1"); break;
          case "header":
            wpHeader = val; break;
          case "sortby":
            sortGroupsBy = val; break;
          case "showinfo":
            showInfo = (val == "1"); break;
          case "overlap":
            overlap = val; break;
          case "years":
            // Values above 5 are capped at 5; a non-numeric value throws.
            nbrYears = int.Parse(val); 
            if (nbrYears > 5) {
              nbrYears = 5;
            }
            break;
          case "scrollbar":
            // "1" turns on the horizontal scroll wrapper, while a number above 1 turns on vertical
            // scrolling with that many visible rows instead, e.g. "10" gives a 180px high body in
            // RenderContents.
            scrollBar = (val == "1");
            verticalRows = int.Parse(val); 
            verticalScroll = verticalRows > 1;
            break;
          case "scrollwidth":
            scrollBarWidth = val; break;
          case "includeenddate":
            includeEndDate = (val == "1"); break;
          case "invariantheader":
            invariantHeader = (val == "1"); break;
          case "eventtype":
            checkEventType = (val == "1"); break;
          case "statusbar":
            statusBarOnTop = (val == "top"); break;
          case "yearoverlap":
            yearOverlap = val; break;
          case "rowlimit":
            // Passed to the list query as its row limit; a negative or non-numeric value makes
            // uint.Parse throw.
            rowLimit = uint.Parse(val); break;
          case "groupheaders":
            showGroupHeaders = (val == "1"); break;
          case "groupheaderstyle":
            groupHeaderStyle = val; break;
          case "groupislookup":
            groupIsLookup = (val == "1"); break;
          case "newitemlink":
            suppressNewItemLink = (val == "0"); break;
          case "reservations":
            useReservations = (val == "1"); break;
          case "tooltiplocation":
            tooltipShowLocation = (val == "1"); break;
          case "printtitle":
            prtHeader = val; break;
          case "lookuptemplate":
            lookupTemplate = val; break;
          case "lookupwidth":
            lookupWidth = val; break;
          case "showholidays":
            cloneTopRow = (val == "1"); break;
          case "editown":
            editOwn = (val == "1"); break;
          case "infocolumn":
            // Also switches the info text to field 9 of the encoded event string, which
            // OnPreRender fills from this column.
            infoColumn = val; infoColumnIndex = 9; break; // default: "Title"
          case "yearstartmonth":
            // Zero picks the current month; other values are used as given, so values outside
            // 1..12 make the later DateTime constructor throw.
            yearStartMonth = int.Parse(val);
            if (yearStartMonth == 0) {
              yearStartMonth = DateTime.Today.Month;
            }
            dmp += "<li>ysm=" + yearStartMonth;
            break;
          case "gradient":
            colorGradient = (val == "1"); break;
          case "weeknumbers":
            weekNumbers = int.Parse(val); break;
          case "datefix":
            datefix = (val == "1"); break;
          case "quarterview":
            hasQuarterview = (val == "1"); break;
          case "dateonly":
            tooltipDateOnly = (val == "1"); break;
          case "sessionstate":
            sessionState = (val == "1"); break;
          case "css":
            cssStyle = val; break;
        } // switch
        dmp += "<li>Option " + nam + "=" + val; // dump
      } // foreach option

      if (trace)
      dmp += "<li>Postback=" + this.Page.IsPostBack;

      tabViewState = "AETLtab" + this.ID;

      // A view tab click posts back with this part's ID as event target and "AETLTab_" plus the
      // view name as argument; Substring(8) strips that 8-character prefix, and the name is kept
      // in ViewState so later postbacks stay on that tab.
      if (this.Page.IsPostBack) {
              String eventTargetValue = System.Web.HttpContext.Current.Request["__EVENTTARGET"];
              String eventArgument = System.Web.HttpContext.Current.Request["__EVENTARGUMENT"];
              if (trace) {
              dmp += "<li>EventPostback=" + eventTargetValue + "|" + eventArgument;
              }
              if (!String.IsNullOrEmpty(eventArgument) && eventArgument.StartsWith("AETLTab_") && eventTargetValue.Contains(this.ID)) {
                viewChanged = true;
                selViewName = eventArgument.Substring(8);
                this.ViewState[tabViewState] = selViewName;
                if (trace) {
                dmp += "<li>Viewtab changed=" + selViewName;
                }
              }
      }

      vsCurDate = "curDate" + this.Title;
      vsCurView = "curView" + this.Title;
      vsAnyView = "anyView" + this.Title;

      // volatile values (viewstate) changeable by control and navigation buttons
      try {
      if (trace) {
        dmp += "<li>" + vsCurDate + "=" + this.ViewState[vsCurDate];
      }
      if (trace) {
        dmp += "<li>" + vsCurView + "=" + this.ViewState[vsCurView];
      }
      if (trace) {
        dmp += "<li>" + vsAnyView + "=" + this.ViewState[vsAnyView];
      }
      if (sessionState && trace) {
        dmp += "<li>curViewSession" + HttpContext.Current.Session[vsCurView];
      }
      } catch (Exception e) {
        dmp += "Session Error 1:" + e.Message;
      }
      // The view is taken from the session first, then from ViewState, and on the first request
      // from DefaultView; the date follows the same order and is aligned to the view's start.
      int tmpView = 0; // current
      DateTime tmpDate = DateTime.Today;
      bool sessionStateFetched = false;
      // A failed session read (for example with session state unavailable) is only logged and
      // leaves sessionStateFetched false, so ViewState is used instead.
      if (sessionState) {
        try {
        if (HttpContext.Current.Session[vsCurView] != null) {
          tmpView = (int) HttpContext.Current.Session[vsCurView];
        }
        if (HttpContext.Current.Session[vsCurDate] != null) {
          tmpDate = (DateTime) HttpContext.Current.Session[vsCurDate];
        }
        sessionStateFetched = true;
        } catch (Exception e) {
          dmp += "Session Error 2:" + e.Message;
        }
      }
      if (tmpView > 0) { // SESSION
          curView = tmpView;
          this.ViewState[vsCurView] = curView;
          if (trace) {
              dmp += "<li>fetched View from session:" + tmpView;
          }
      } else if (this.ViewState[vsCurView] == null) { // first call, set the default view
          
          // Month 0 gives 3, Week 1 gives 2 and Day 2 gives 1; Year and Quarter produce 0 and -1
          // and are remapped to 4 and 5 below.
          curView = 3 - (int) _DefaultView;
          if (curView == 0) {
            curView = 4;
          } else if (curView == -1) {
            curView = 5;
          }
          if (trace) {
              dmp += "<li>using default View:" + curView;
          }
          this.ViewState[vsCurView] = curView;
      } else { // fetch viewstate
          curView = int.Parse(this.ViewState[vsCurView].ToString());
          if (trace) {
              dmp += "<li>fetched View from viewstate:" + curView;
          }
      }
      // sessionStateFetched is true even when no date was stored, in which case tmpDate stays
      // today. The date is aligned to its view: the 17th of a month in the month view becomes the
      // 1st, and in the quarter view May becomes April 1.
      if (sessionStateFetched) { // SESSION
          curDate = tmpDate;
          if (curView == 2) {
            curDate = curDate.AddDays(1 - (int) curDate.DayOfWeek);
          }
          if (curView == 3) {
            curDate = new DateTime(curDate.Year,curDate.Month,1,0,0,0);
          }
          if (curView == 4) {
            curDate = new DateTime(curDate.Year,yearStartMonth,1,0,0,0);
          }
          if (curView == 5) {
            curDate = new DateTime(curDate.Year,quarterMonth(curDate.Month),1,0,0,0);
          }
          this.ViewState[vsCurDate] = curDate.ToShortDateString();
          if (trace) {
              dmp += "<li>fetched Date from session:" + curDate;
          }
      } else if (this.ViewState[vsCurDate] == null) { // first call, set curdate to today

          // First request: today aligned to the view's start by the same rules as the session
          // branch.
          curDate = DateTime.Today;
          if (curView == 2) {
            curDate = curDate.AddDays(1 - (int) curDate.DayOfWeek);
          }
          if (curView == 3) {
            curDate = new DateTime(curDate.Year,curDate.Month,1,0,0,0);
          }
          if (curView == 4) {
            curDate = new DateTime(curDate.Year,yearStartMonth,1,0,0,0);
          }
          if (curView == 5) {
            curDate = new DateTime(curDate.Year,quarterMonth(curDate.Month),1,0,0,0);
          }
          this.ViewState[vsCurDate] = curDate.ToShortDateString();
      } else { // fetch viewstate
          curDate = DateTime.Parse(this.ViewState[vsCurDate].ToString());
          if (trace) {
              dmp += "<li>fetched Date from viewstate:" + curDate;
          }
      }

      // Cell height in pixels when the boxheight option is empty: 15 in the year view, 15 or 17
      // with info text depending on the SharePoint version, otherwise 13.
      if (string.IsNullOrEmpty(boxHeight)) {
        if (curView == 4) {
          boxHeight = "15";
        } else if (showInfo) {
          boxHeight = "15";
          if (SPVersion > 14) {
            boxHeight = "17";
          }
        } else {
          boxHeight = "13";
        }
      }

      if (showInfo) {
        cssStyle += " .AETLinfo {white-space:nowrap;height:15px;overflow:hidden;color:white;margin-left:1px;font-size:11px}";
      }

      // The "view" query string parameter overrides the ViewName property.
      string viewNames = _ViewName;
      if (System.Web.HttpContext.Current.Request.QueryString["view"] != null) {
        viewNames = System.Web.HttpContext.Current.Request.QueryString["view"];
      }
      if (!string.IsNullOrEmpty(viewNames)) {
        // Everything from the last '|' onward is dropped, e.g. "Open;Closed|x" becomes
        // "Open;Closed".
        if (viewNames.Contains("|")) { // strip endings
          int rp = viewNames.LastIndexOf("|");
          viewNames = viewNames.Substring(0,rp);
        }
        // More than one name produces clickable tabs; a single name is used as the list view
        // without tabs.
        Vnames = viewNames.Split(';');
        hasViewTabs = Vnames.Length > 1;
        if (hasViewTabs) {
          // Each entry may be "ViewName|Display Name"; Vnames keeps the list view name and the tab
          // shows the display name.
          for (int j=0;j <= Vnames.Length -1;j++) {
              string vName = Vnames[j];
              int pos = Vnames[j].IndexOf('|');
              if (pos > 0) {
                Vnames[j] = vName.Substring(0,pos);
                vName = vName.Substring(pos+1); // display name
              }
              // JsStringEncode keeps the view name intact inside the script string; the browser
              // decodes the escapes, so __EVENTARGUMENT carries the plain name.
              string ontab = " ONCLICK=\"javascript:__doPostBack(\'" + this.ID + "\', \'AETLTab_" + JsStringEncode(Vnames[j]) + "\');javascript:return false;\"";
              // The id strips spaces, dots and parentheses and turns ':' into '_'; RenderContents
              // builds the same id for the active tab's CSS rule, so both must stay in sync.
              viewTabs += "<td id='AETLtab" + this.ID + "_" + HttpUtility.HtmlEncode(Vnames[j].Replace(" ","").Replace(".","").Replace(":","_").Replace("(","").Replace(")","")) + "' title='select View..' class=AETLTab style='" + tabCss + "'" + ontab + ">" + HttpUtility.HtmlEncode(vName) + "</td>";   
          }
        }
      }
      // The calendar literal goes before the button bar here, or after it when the statusbar=top
      // option is set, which decides whether the buttons appear below or above the grid.
      if (!statusBarOnTop) {
        calendarBox = new LiteralControl();
        this.Controls.Add(calendarBox);
      }

      // navigation buttons
      string localizations = _Localization;
      if (System.Web.HttpContext.Current.Request.QueryString["localization"] != null) {
        localizations = System.Web.HttpContext.Current.Request.QueryString["localization"];
      }
      // "Name;…;Week/dayformat=dd.MM" uses "dd.MM" for the week view day headers and keeps only
      // the part before it as the locale list.
      if (localizations.Contains("/dayformat=")) {
        int p1 = localizations.IndexOf("/dayformat=");
        weekViewDayHeaderFormat = localizations.Substring(p1+11);
        localizations = localizations.Substring(0,p1);
      }
      // Default UI strings; the indexes used elsewhere refer to this order.
      string buttonLit = "Name;Week of;all day;Add new item;New Item;Day View;Week View;Month View;Year View;Today;Print;Details;Quarter View;Week";
      if (string.IsNullOrEmpty(localizations)) {
        localizations = buttonLit;
      }
      this.localeString = localizations.Split(';');
      // With fewer than 13 entries all defaults are used and a hint is added to the output.
      if (localeString.Length < 13) { // take default
        this.localeString = buttonLit.Split(';');
        lit += "<br>Please enter all 11 locale strings into the 'Localization' setting:<br>" + buttonLit;
      }
      if (scrollBar) {
        scrollMargin = ";margin-top:8px";
      }
      string statusBarMargin = "";
      if (statusBarOnTop) {
        statusBarMargin = ";margin-top:4px;margin-bottom:3px";
      }
      this.Controls.Add(new LiteralControl("<div class=AETLbuttons style='float:left" + scrollMargin+statusBarMargin + "'>"));
      // Major versions above 14 use the "/_layouts/15/" path for the button images.
      if (SPVersion > 14) {
        layoutPath = "/_layouts/15/";
      }
      imagePath = layoutPath + "images/DradeTia/";
      // Each button gets a fixed ID so its click posts back to the right handler on the next
      // request.
      ImageButton prevButton = new ImageButton();
      prevButton.ID = "AEcalprev";
      prevButton.ToolTip = "previous..";
      prevButton.ImageUrl = imagePath + "prevbuttonltr.gif";
      prevButton.Click += new ImageClickEventHandler(prevButton_Click);
      this.Controls.Add(prevButton);
      this.Controls.Add(new LiteralControl("&nbsp;&nbsp;"));
      ImageButton nextButton = new ImageButton();
      nextButton.ID = "AEcalnext";
      nextButton.ToolTip = "next..";
      nextButton.ImageUrl = imagePath + "nextbuttonltr.gif";
      nextButton.Click += new ImageClickEventHandler(nextButton_Click);
      this.Controls.Add(nextButton);
      this.Controls.Add(new LiteralControl("&nbsp;&nbsp;"));
      ImageButton dayButton = new ImageButton();
      dayButton.ID = "AEcaldayview";
      dayButton.ImageUrl = imagePath + "day.png";
      dayButton.ToolTip = localeString[5];
      dayButton.Click += new ImageClickEventHandler(dayView_Click);
      this.Controls.Add(dayButton);
      this.Controls.Add(new LiteralControl("&nbsp;&nbsp;"));
      ImageButton weekButton = new ImageButton();
      weekButton.ID = "AEcalweekview";
      weekButton.ImageUrl = imagePath + "week.png";
      weekButton.ToolTip = localeString[6];
      weekButton.Click += new ImageClickEventHandler(weekView_Click);
      this.Controls.Add(weekButton);
      this.Controls.Add(new LiteralControl("&nbsp;&nbsp;"));
      ImageButton monthButton = new ImageButton();
      monthButton.ID = "AEcalmonthview";
      monthButton.ImageUrl = imagePath + "month.png";
      monthButton.ToolTip = localeString[7];
      monthButton.Click += new ImageClickEventHandler(monthView_Click);
      this.Controls.Add(monthButton);
      this.Controls.Add(new LiteralControl("&nbsp;&nbsp;"));
      if (hasQuarterview) {
        ImageButton quarterButton = new ImageButton();
        quarterButton.ID = "AEcalquarterview";
        quarterButton.ImageUrl = imagePath + "quarter.png";
        quarterButton.ToolTip = localeString[12];
        quarterButton.Click += new ImageClickEventHandler(quarterView_Click);
        this.Controls.Add(quarterButton);
        this.Controls.Add(new LiteralControl("&nbsp;&nbsp;"));
      }
      ImageButton yearButton = new ImageButton();
      yearButton.ID = "AEcalyearview";
      yearButton.ImageUrl = imagePath + "year.png";
      yearButton.ToolTip = localeString[8];
      yearButton.Click += new ImageClickEventHandler(yearView_Click);
      this.Controls.Add(yearButton);
      this.Controls.Add(new LiteralControl("&nbsp;&nbsp;"));
      ImageButton nowButton = new ImageButton();
      nowButton.ID = "AEcalnowview";
      nowButton.ImageUrl = imagePath + "today.png";
      nowButton.ToolTip = localeString[9];
      nowButton.Click += new ImageClickEventHandler(nowView_Click);
      this.Controls.Add(nowButton);
      // The print button only calls printAETL in the browser, defined by RenderContents, and
      // returns false so no postback happens.
      if (_PrintButton) {
        this.Controls.Add(new LiteralControl("&nbsp;&nbsp;"));
        ImageButton printButton = new ImageButton();
        printButton.ID = "AEcalprint";
        printButton.ImageUrl = imagePath + "print.gif";
        printButton.ToolTip = localeString[10];
        printButton.OnClientClick = "printAETL();return false;";
        printButton.CausesValidation = false;
        this.Controls.Add(printButton);
      }
      // The label text is set in OnPreRender once the new form URL is known.
      if (_AddNewItem && !suppressNewItemLink) {
        addNewLink = new Label();
        addNewLink.Text = "add new item";
        this.Controls.Add(addNewLink);
      }
      this.Controls.Add(new LiteralControl("</div>"));

      if (statusBarOnTop) {
        calendarBox = new LiteralControl();
        this.Controls.Add(calendarBox);
      }
      this.CssClass = "AETL";
      // Used for the quarter view width percentages, whatever the page culture is.
      nfi = new NumberFormatInfo();
      nfi.NumberDecimalSeparator = ".";

    } 

    /// <summary>
    /// Queries the list and builds the complete grid markup into lit after the postback handlers
    /// have set curView and curDate. Any exception in the try block, including those from FillArr
    /// and FillTheRow, ends building and shows the message with the current reason code.
    /// </summary>
    protected override void OnPreRender(EventArgs e) {
      base.OnPreRender(e);
      if (isDisabled || _PageReload == 9998) {
        return;
      }
      if (trace)
      dmp += "<li><b>OnPreRender</b>"; // dump

      // evaluation period: 30 days from the first use, a date later than today counts as today
      if (_InstallDate == DateTime.MinValue || _InstallDate.Date > DateTime.Today) {
        // An unset or future install date is set to today, and the part is marked dirty so the
        // framework saves it; a failure to save is only logged.
        _InstallDate = DateTime.Today;
        try {
          this.SetPersonalizationDirty();
        } catch (Exception ex) {
          dmp += "<li>Personalization Error:" + ex.Message;
        }
      }
      // Days since the install date are subtracted from 30, e.g. 10 days gives 20 left and 30 days
      // gives 0, which ends the evaluation.
      int daysLeft = 30 - (DateTime.Today - _InstallDate.Date).Days;
      if (trace)
      dmp += "<li>InstallDate=" + _InstallDate.ToShortDateString() + "|days left=" + daysLeft;
      licenseInfo = "";
      if (!string.IsNullOrEmpty(_LicenseKey)) {
        licenseInfo = "License key not valid. ";
      }
      // Returning here leaves noErrors false, so RenderContents writes only the messages in lit.
      if (daysLeft <= 0) {
        Licensed = 0;
        lit += "<br>The evaluation period has ended. A license key is needed to use this web part.";
        licenseInfo += "The evaluation period has ended, a license key is needed.";
        return;
      }
      Licensed = 1;
      lic = "Evaluation period: " + daysLeft + " days left";
      licenseInfo += "Evaluation period: " + daysLeft + " days left";

      SPWeb web = null;
      try {
        reason = 10;
        // The context web belongs to the request, so the finally block disposes only a web opened
        // through SiteName.
        web = SPControl.GetContextWeb(Context);
        if (!string.IsNullOrEmpty(_SiteName)) {
          web = web.Site.OpenWeb(_SiteName);
        }
        reason = 20;
        // The list is looked up by its title; a missing list throws and is reported with reason
        // 20.
        SPList list = web.Lists[_ListName];

        // list view: the selected tab, else the one view name, else all items
        string viewName = "";
        // With tabs, the view is the tab clicked in this postback, else the one kept in ViewState,
        // else the first name; without tabs the single name, and with no names a default query.
        if (hasViewTabs) {
          if (string.IsNullOrEmpty(selViewName) && this.ViewState[tabViewState] != null) {
            selViewName = this.ViewState[tabViewState].ToString();
          }
          if (string.IsNullOrEmpty(selViewName)) {
            selViewName = Vnames[0];
          }
          this.ViewState[tabViewState] = selViewName; // kept for the next postback
          viewName = selViewName;
        } else if (Vnames != null) {
          viewName = Vnames[0];
        }
        if (trace)
        dmp += "<li>View=" + viewName;
        reason = 30;
        SPQuery query = new SPQuery();
        if (!string.IsNullOrEmpty(viewName)) {
          query = new SPQuery(list.Views[viewName]);
        }
        query.RowLimit = rowLimit;
        // The key ignores the row limit and the period, so cached items serve every date and every
        // part showing the same site, list and view.
        string cacheKey = "AETL|" + _SiteName + "|" + _ListName + "|" + viewName;
        SPListItemCollection items = null;
        if (_CacheDuration > 0) {
          items = (SPListItemCollection) HttpRuntime.Cache[cacheKey];
        }
        if (items == null) {
          items = list.GetItems(query);
          if (_CacheDuration > 0) {
            HttpRuntime.Cache.Insert(cacheKey,items,null,DateTime.Now.AddMinutes(_CacheDuration),System.Web.Caching.Cache.NoSlidingExpiration);
          }
        } else if (trace) {
          dmp += "<li>Items from the cache";
        }
        if (trace)
        dmp += "<li>Items=" + items.Count;

        // the period of the current view
        reason = 40;
        // The period starts at curDate, which the view rules already aligned, and date2 is derived
        // per view.
        date1 = curDate;
        if (curView == 1) { // day
          // One unit per hour of the day, e.g. 7 to 18 gives 12.
          nUnits = _EndHour - _StartHour + 1;
          date2 = date1.AddDays(1);
        } else if (curView == 2) { // week
          nUnits = 7;
          if (_HideWeekend) {
            nUnits = 5;
          }
          // Quarter-hour cells from StartHour*4 to EndHour*4 inclusive, e.g. 7 to 18 gives 45.
          nCells = (_EndHour - _StartHour) * 4 + 1;
          date2 = date1.AddDays(7);
        } else if (curView == 3) { // month
          nUnits = DateTime.DaysInMonth(date1.Year,date1.Month);
          nCells = _EndHour - _StartHour + 1;
          date2 = date1.AddMonths(1);
        } else if (curView == 4) { // year
          nUnits = 12;
          nCells = 4;
          date2 = date1.AddYears(1);
        } else { // quarter
          // Zero-based quarter of curDate, e.g. May gives (5 - 1) / 3 = 1.
          quarter = (curDate.Month - 1) / 3;
          nUnits = 13;
          date2 = date1.AddMonths(3);
        }
        // Makes the period inclusive, e.g. a week from Monday 00:00 ends on the following Sunday
        // at 23:59:59.
        date2 = date2.AddSeconds(-1); // last instant of the period
        if (trace)
        dmp += "<li>Period=" + date1 + " - " + date2 + "|units=" + nUnits + "|cells=" + nCells;

        // cell styles
        todaySty = cellStyle + ";background-color:" + todayColor;
        weekendSty = cellStyle + ";background-color:" + weekendColor;
        cellStyAlt = cellStyle + ";background-color:#f4f4f4";
        todayStyAlt = cellStyAlt + ";background-color:" + todayColor;
        weekendStyAlt = cellStyAlt + ";background-color:" + weekendColor;

        // links to the items and to the new item form
        sourceUrl = "Source=" + SPEncode.UrlEncode(Page.Request.Url.PathAndQuery);
        if (useDetailView != "0") {
          detailsViewURL = detailViewTemplate;
          if (string.IsNullOrEmpty(detailsViewURL)) {
            // Without a template the list's display form is used; links then append Source and
            // "&ID=" plus the item ID.
            detailsViewURL = list.DefaultDisplayFormUrl + "?";
          }
        }
        editFormUrl = editFormTemplate;
        if (_AddNewItem) {
          newFormUrl = newFormTemplate;
          if (string.IsNullOrEmpty(newFormUrl)) {
            newFormUrl = list.DefaultNewFormUrl + "?";
          }
          // The URL ends with the current date and a space; the day view appends a time such as
          // "9:30" to it.
          newFormUrl += sourceUrl + "&" + dayUrlParameter + "=" + curDate.ToShortDateString() + " ";
          if (addNewLink != null) {
            // The link opens the new form in a modal dialog and refreshes the page through
            // AETLRefreshCallback when it closes.
            addNewLink.Text = "<a href='#' onclick=\"javascript:function tdql2(){SP.UI.ModalDialog.showModalDialog({url:'" + newFormUrl + "', title:'" + JsStringEncode(localeString[4]) + "', dialogReturnValueCallback:AETLRefreshCallback})}tdql2();return false;\">" + localeString[3] + "</a>";
          }
        }
        if (trace)
        dmp += "<li>Links=" + detailsViewURL + "|" + editFormUrl + "|" + newFormUrl;

        // categories: Name=color;Name=color
        category = _Category;
        // CategoryColors like "Meeting=red;Holiday=#00ff00" fill the parallel name and color
        // lists; entries without a name before '=' are skipped.
        foreach (string catColor in _CategoryColors.Split(';')) {
          int eq = catColor.IndexOf('=');
          if (eq > 0) {
            catNames.Add(catColor.Substring(0,eq));
            catColors.Add(catColor.Substring(eq+1));
          }
        }

        // property filter Column=Value: {0} from the Field connection, {n} from the filter provider 'Filter Value {n}'
        string filterColumn = "";
        List<string> filterValues = new List<string>();
        // PropertyFilter "Column=Value" limits items to those whose column text is one of the
        // values; without '=' after a column name no filtering happens.
        int fpos = _PropertyFilter.IndexOf('=');
        if (fpos > 0) {
          filterColumn = _PropertyFilter.Substring(0,fpos);
          filterValues.Add(_PropertyFilter.Substring(fpos+1));
          if (!string.IsNullOrEmpty(myConnField)) {
            filterValues[0] = filterValues[0].Replace("{0}",myConnField);
          }
          // Each provider with values replaces its placeholder in every value so far, producing
          // all combinations; with "Dept={1}" and provider values "A" and "B" the filter accepts
          // "A" or "B".
          foreach (IFilterValues filterProvider in filterProviders) {
            if (filterProvider != null && filterProvider.ParameterValues != null && filterProvider.ParameterValues.Count > 0) {
              string placeholder = filterProvider.ParameterName.Replace("Filter Value ","");
              List<string> expanded = new List<string>();
              foreach (string filterValue in filterValues) {
                foreach (string providerValue in filterProvider.ParameterValues) {
                  expanded.Add(filterValue.Replace(placeholder,providerValue));
                }
              }
              filterValues = expanded;
            }
          }
          // If the first value still contains a single-digit placeholder no provider supplied a
          // value, and filtering is turned off.
          if (Regex.IsMatch(filterValues[0],"\\{\\d\\}")) {
            filterColumn = ""; // no value for a placeholder: all items
          }
          if (trace)
          dmp += "<li>PropertyFilter=" + filterColumn + "=" + string.Join(";",filterValues.ToArray());
        }

        // group the items into rows
        reason = 50;
        // Start and end default to the columns EventDate and EndDate; the starttime and endtime
        // options name other columns.
        string startColumn = "EventDate";
        if (!string.IsNullOrEmpty(customStartTime)) {
          startColumn = customStartTime;
        }
        string endColumn = "EndDate";
        if (!string.IsNullOrEmpty(customEndTime)) {
          endColumn = customEndTime;
        }
        Dictionary<string, List<SPListItem>> groups = new Dictionary<string, List<SPListItem>>();
        List<string> groupNames = new List<string>();
        foreach (SPListItem item in items) {
          // Values are compared as strings, so the filter value must match the field's text
          // exactly.
          if (filterColumn != "" && !filterValues.Contains(Convert.ToString(item[filterColumn]))) {
            continue;
          }
          // Without GroupBy all items share one row named after the list; items with an empty
          // group value go to the emptygroup option's row.
          string group = list.Title;
          if (!string.IsNullOrEmpty(_GroupBy)) {
            group = Convert.ToString(item[_GroupBy]);
            if (string.IsNullOrEmpty(group)) {
              group = emptyGroup;
            }
          }
          if (!groups.ContainsKey(group)) {
            groups[group] = new List<SPListItem>();
            groupNames.Add(group);
          }
          groups[group].Add(item);
        }
        // Groups are ordered by the sortby column of each group's first item, then by group name;
        // every group has at least one item, so index 0 exists.
        groupNames.Sort(delegate(string a, string b) {
          int order = 0;
          if (!string.IsNullOrEmpty(sortGroupsBy)) {
            order = string.Compare(Convert.ToString(groups[a][0][sortGroupsBy]),Convert.ToString(groups[b][0][sortGroupsBy]));
          }
          if (order == 0) {
            order = string.Compare(a,b);
          }
          return order;
        });
        // The Tooltip property wins over the tooltip option, and "tooltip=extracolumn" makes
        // tooltips show only the extra column.
        string tooltip = _Tooltip;
        if (string.IsNullOrEmpty(tooltip) && !tooltipUseExtraColumn) {
          tooltip = tooltipTemplate;
        }
        // Author values read like "12;#Name", so the prefix "12;#" marks the current user's items;
        // it does not match "123;#".
        string currentUser = web.CurrentUser.ID + ";#";

        // fill the rows
        reason = 60;
        string rows = "";
        string prtRows = "";
        foreach (string group in groupNames) {
          List<SPListItem> rowItems = groups[group];
          // Items are sorted by start so each item's successor gives the next start used for
          // reservations.
          rowItems.Sort(delegate(SPListItem a, SPListItem b) {
            return Convert.ToDateTime(a[startColumn]).CompareTo(Convert.ToDateTime(b[startColumn]));
          });
          // One slot array per group: the first index is the day, hour, month or week of the
          // period, the second the quarter hour, hour, week slot or weekday; 96 is 24 hours of
          // four quarters.
          string[,] arr = new string[31,96];
          arrFilled = false;
          for (int i = 0; i < rowItems.Count; i++) {
            SPListItem item = rowItems[i];
            DateTime sd = Convert.ToDateTime(item[startColumn]);
            DateTime ed = Convert.ToDateTime(item[endColumn]);
            // With includeenddate the end moves to midnight after the end date, so an item ending
            // on the 5th covers the whole 5th.
            if (includeEndDate) {
              ed = ed.Date.AddDays(1);
            }
            // The last item has no successor and keeps MinValue, which FillArr turns into January
            // 1 of the next year.
            DateTime nx = DateTime.MinValue;
            if (i < rowItems.Count - 1) {
              nx = Convert.ToDateTime(rowItems[i+1][startColumn]);
            }
            string catValue = "";
            if (!string.IsNullOrEmpty(_Category)) {
              catValue = Convert.ToString(item[_Category]);
            }
            string customColor = "";
            // With the gradient option the category column holds a fraction from 0 to 1 that
            // FillArr turns into a color.
            if (colorGradient) {
              customColor = catValue;
            }
            string calExtra = "";
            if (!string.IsNullOrEmpty(extraColumn)) {
              calExtra = Convert.ToString(item[extraColumn]);
            } else if (!string.IsNullOrEmpty(tooltip)) {
              // Each {Column} in the tooltip is replaced by that column's value, e.g. "{Owner}"
              // becomes the item's Owner text.
              calExtra = Regex.Replace(tooltip,"\\{([^}]+)\\}",delegate(Match m) {return Convert.ToString(item[m.Groups[1].Value]);});
            }
            int calAuthor = 0;
            if (Convert.ToString(item["Author"]).StartsWith(currentUser)) {
              calAuthor = 1;
            }
            if (trace)
            dmp += "<li>Item " + item.ID + "|" + group + "|" + sd + " - " + ed;
            // catNames.IndexOf gives -1 for an empty or unknown category, which FillArr treats as
            // uncategorized.
            FillArr(sd,ed,Convert.ToString(item["Title"]),Convert.ToString(item["Location"]),catNames.IndexOf(catValue),item.ID.ToString(),calExtra,customColor,nx,calAuthor,Convert.ToString(item[infoColumn]),arr);
          }
          if (_HideEmptyRows && !arrFilled) {
            continue;
          }
          string groupName = group;
          // A lookup value "12;#Room A" shows as "Room A".
          if (groupIsLookup && group.Contains(";#")) {
            groupName = group.Substring(group.IndexOf(";#") + 2);
          }
          string firstStyle = cellStyle;
          if (_AlternateRowColors && rowCnt % 2 != 0) {
            firstStyle = cellStyAlt;
          }
          // mit is restarted per row with the group name cell; FillTheRow appends one cell per
          // unit.
          mit = "<td class=AETLfirstcolumn style='" + firstStyle + "'>" + groupName + "</td>";
          FillTheRow(arr,rowCnt,group);
          rows += "<tr>" + mit + "</tr>";
          // Only the day view adds a bulleted list of the row's events to the print copy.
          if (curView == 1) {
            prtRows += "<b>" + groupName + "</b><ul>" + prtRow + "</ul>";
          }
          rowCnt++;
        }

        // header: name and period title, one cell per unit, the hours of each day in the week view
        reason = 70;
        // The header uses the current culture unless the invariantheader option asks for invariant
        // formatting.
        CultureInfo hc = CultureInfo.CurrentCulture;
        if (invariantHeader) {
          hc = CultureInfo.InvariantCulture;
        }
        string periodTitle = "";
        if (curView == 1) {
          periodTitle = date1.ToString("D",hc);
        } else if (curView == 2) {
          periodTitle = localeString[1] + " " + date1.ToString("d",hc);
          if (weekNumbers > 0) {
            periodTitle += " (" + localeString[13] + " " + weekOfYear(date1) + ")";
          }
        } else if (curView == 3) {
          periodTitle = date1.ToString("MMMM yyyy",hc);
        } else if (curView == 4) {
          // The year title spans twelve months from the start month, e.g. April of one year to
          // March of the next.
          periodTitle = date1.ToString("MMMM yyyy",hc) + " - " + date1.AddMonths(11).ToString("MMMM yyyy",hc);
        } else {
          // e.g. quarter index 1 gives "Quarter View Q2" followed by the year.
          periodTitle = localeString[12] + " Q" + (quarter + 1) + " " + date1.Year;
        }
        string unitHeaders = "";
        for (int r = 0; r < nUnits; r++) {
          string unit = "";
          if (curView == 1) {
            // Hour columns read "07:00", "08:00" and so on, starting at StartHour.
            unit = (r + _StartHour).ToString("00") + ":00";
            if (_AmPm) {
              unit = date1.AddHours(r + _StartHour).ToString("h tt",hc);
            }
          } else if (curView == 2) {
            unit = date1.AddDays(r).ToString(weekViewDayHeaderFormat,hc);
          } else if (curView == 3) {
            unit = date1.AddDays(r).Day.ToString();
            if (showWeekdayNames) {
              unit += "<br>" + date1.AddDays(r).ToString("ddd",hc);
            }
          } else if (curView == 4) {
            unit = date1.AddMonths(r).ToString("MMM",hc);
          } else {
            // Quarter columns are weeks counted from the quarter's first day, labelled with that
            // day's date or, with weeknumbers, the week number.
            unit = date1.AddDays(7 * r).ToString("d MMM",hc);
            if (weekNumbers > 0) {
              unit = localeString[13] + " " + weekOfYear(date1.AddDays(7 * r));
            }
          }
          unitHeaders += "<th style='" + dayHeaderStyle + ";min-width:" + minWidth + "'>" + unit + "</th>";
        }
        int headerRows = 2;
        string hourMarkers = "";
        // A third header row appears only in the week view, so the name header spans three rows
        // then.
        if (_ShowHourMarkers && curView == 2) {
          headerRows = 3;
          string hours = "";
          for (int h = _StartHour; h <= _EndHour; h++) {
            hours += "<td style='font-size:8px;border-left:1px solid #ccc'>" + h + "</td>";
          }
          for (int r = 0; r < nUnits; r++) {
            hourMarkers += "<th style='" + dayHeaderStyle + "'><table width=100% cellpadding=0 cellspacing=0><tr>" + hours + "</tr></table></th>";
          }
          hourMarkers = "<tr>" + hourMarkers + "</tr>";
        }
        string nameStyle = nameHeaderStyle;
        if (string.IsNullOrEmpty(nameStyle)) {
          nameStyle = headerStyle;
        }
        // The name column width in percent defaults to 15 when the lookupwidth option is empty.
        firstColumnWidth = lookupWidth;
        if (string.IsNullOrEmpty(firstColumnWidth)) {
          firstColumnWidth = "15";
        }
        string table = "<table class=AETLtable width=100% cellpadding=0 cellspacing=0><thead><tr><th rowspan=" + headerRows + " width=" + firstColumnWidth + "% style='" + nameStyle + "'>" + localeString[0] + "</th>";
        table += "<th colspan=" + nUnits + " style='" + headerStyle + "'>" + periodTitle + "</th></tr><tr>" + unitHeaders + "</tr>" + hourMarkers + "</thead>";
        table += "<tbody class=AETLbody>" + rows + "</tbody></table>";
        // The print copy takes the table before the scroll wrapper is added, so printing is not
        // clipped.
        prt = table + prtRows;
        prtHeader = prtHeader.Replace("{date}",periodTitle);
        if (scrollBar) {
          table = "<div style='overflow-x:auto;width:" + scrollBarWidth + "px'>" + table + "</div>";
        }
        lit += table;
        noErrors = true;
      } catch (Exception ex) {
        // The error shows the reason code of the stage that failed; noErrors stays false, so only
        // these messages are rendered.
        lit += "<br><b>Error:</b> " + ex.Message + " (" + reason + ")";
        if (trace)
        dmp += "<li>" + ex;
      } finally {
        // Only the web opened through SiteName is disposed; the context web stays with the
        // request.
        if (web != null && !string.IsNullOrEmpty(_SiteName)) {
          web.Dispose();
        }
      }
    }

    /// <summary>
    /// Encodes one item and writes it into the slot array for the current view. The encoded string
    /// holds pipe-separated fields: 0 category index, 1 location, 2 subject, 3 date text, 4 color,
    /// 5 item ID, 6 extra text, 7 next start, 8 author flag, 9 info text, and, in the month and
    /// year views, 10 a run-on flag. FillTheRow splits it by these positions. Slots of items not
    /// overlapping date1..date2 stay untouched, and long items wrap from one row of the array to
    /// the next.
    /// </summary>
    private void FillArr (DateTime sd, DateTime ed, string calSubject, string calLocation, int calBusy,string calID,string calExtra,string customColor,DateTime nx,int calAuthor,string calInfo, string[,] arr) {
      reason = 100;
      // arrange Start and End dates into the arrays
      string curDateTime = "";
      TimeSpan ds = ed - sd;
      if (trace)
      dmp += "|Timespan=" + ds.TotalHours;
      // Date text: dates only with the dateonly option; full date and time in year and quarter
      // views; times only for one-day items; the all-day string for spans of about 24 hours, e.g.
      // midnight to midnight; otherwise full dates and times.
      if (tooltipDateOnly) {
        curDateTime = sd.ToShortDateString() + " - " + ed.ToShortDateString();
      } else if (curView == 4 || curView == 5) {
        curDateTime = sd.ToShortDateString() + " " + sd.ToShortTimeString() + " - " + ed.ToShortDateString() + " " + ed.ToShortTimeString();
      } else if (sd.Date == ed.Date) {
        curDateTime = sd.ToString("t") + " - " + ed.ToString("t");    
      } else if (ds.TotalHours > 23.9 && ds.TotalHours < 24.1) {
        curDateTime = localeString[2];
      } else {
        curDateTime = sd.ToShortDateString() + " " + sd.ToShortTimeString() + " - " + ed.ToShortDateString() + " " + ed.ToShortTimeString();
      }
      string curNext = nx.ToString();
      if (trace)
      dmp += "|sd=" + sd.ToString() + "|nx=" + curNext;
      // Without a later start (the last item or an equal start), the next start becomes January 1
      // of next year, which marks the remaining reservation slots.
      if (nx <= sd) { // next date of Recurrence in this Year?
          curNext = new DateTime(DateTime.Today.Year + 1,1,1).ToString();
      }
      string curDayID = sd.ToString();
      reason = 110;
      // Color precedence: the gradient value, otherwise the category color, otherwise the default
      // blue.
      string useColor = "#4080F0";
      if (!string.IsNullOrEmpty(customColor)) {
        useColor = customColor;
        if (colorGradient) {
            // 0.25 gives percent 25, red 255 and green 100, so rgba(255, 100, 0, 1); 0.75 gives
            // red 127 and green 200. A non-numeric value throws.
            double percent = double.Parse(useColor) * 100; 
            double red = ((percent > 50 ? 1 - (2 * (percent - 50) / 100.0) : 1.0) * 255 );
            double green = ((percent > 50 ? 1 : (2 * percent / 100.0)) * 200 );
            Color gradientColor = Color.FromArgb((int) red,(int) green,0);
            useColor = "rgba(" + gradientColor.R + ", " + gradientColor.G + ", " + gradientColor.B + ", 1)";
        }
      } else if (calBusy >= 0) {
        useColor = (string) catColors[calBusy];
      }
      if (trace)
      dmp += "|Color=" + useColor + "|busy=" + calBusy + "|customcolor=" + customColor;
      // Pipes inside any field would shift the positions FillTheRow reads.
      string calTip = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}",calBusy,calLocation,calSubject,curDateTime,useColor,calID,calExtra,curNext,calAuthor,calInfo);
      if (trace) {
        dmp += "<br>tip="+calTip;
      }
      // Only items overlapping the period are written; their start and end are clamped to it, so
      // an item from the previous day starts at date1.
      if (sd <= date2 && ed >= date1) {
        arrFilled = true;
        DateTime realEnd = ed; // the real end date
        if (sd < date1) {
          sd = date1;
        }
        if (ed > date2) {
          ed = date2;
        }

        int y = sd.Hour;
        TimeSpan ts = ed - sd;
        TimeSpan ds2;
        int arrDay = 0;
        int iv;
        int maxHour;
        int qtr2;

        switch (curView) {
          case 1: // DAY View (15-minute granularity)

            // Appointment Start
            if (trace) {
              dmp += "<br>FillArr:";
            }
            // Quarter of the hour: 9:40 gives 2.
            int qtr = sd.Minute / 15;
            // With reservations, the day's empty slots from StartHour up to the item's start are
            // marked "$" plus the item's start, so FillTheRow treats them as free slots carrying
            // that value.
            if (useReservations) {
              int z = _StartHour;
              int zq = 0;
              while (true) {
                if (zq > 3) {
                    z++;
                    if (z > _EndHour) {
                      break;
                    }
                    zq = 0;
                } 
                if (z == y && zq == qtr) {
                  break;
                }
                if (string.IsNullOrEmpty(arr[z,zq])) {
                  arr[z,zq] = "$" + curDayID;
                }
                if (trace) {
                  dmp += z.ToString() + zq + "|";
                }
                zq++;
              }
            }
            arr[y,qtr] = calTip;
            // calculate duration
            int maxqtr = (int) ts.TotalMinutes / 15;
            iv = qtr + 1; 
              // remaining line hours
            for (int k = 1; k < maxqtr; k++) {
              if (iv > 3) {
                y++;
                if (y > _EndHour) {
                  break;
                }
                iv = 0;
              }
              arr[y,iv] = calTip;
              if (fulltrace)
              dmp += "<font color=red>" + y + iv + "|</font>";
              iv++;
            }
            // fill until next if Reservations
            if (useReservations) {
              // Reservations fill every slot after the item up to EndHour with "$" plus the next
              // start, overwriting earlier values.
              while (true) {
                if (iv > 3) {
                  y++;
                  if (y > _EndHour) {
                    break;
                  }
                  iv = 0;
                }
                if (!string.IsNullOrEmpty(curNext)) {
                  arr[y,iv] = "$" + curNext; // reservation
                } else {
                  arr[y,iv] = ""; // get rid of trailing reservation
                }
                if (fulltrace)
                dmp += "<font color=green>" + y + iv + "|</font>";
                iv++;
              }
            }
            break;
          case 2: // WEEK View
            // 9:30 gives quarter-hour index 38 of the day.
            int startQtr = (sd.Hour * 60 + sd.Minute) / 15; // quarter hour of the start
            // Items starting after EndHour are moved to the EndHour column.
            if (y > _EndHour) { // don't extend past endhour
              startQtr = _EndHour * 4;
            }
            // Rounds to whole quarters: 70 minutes gives 4 plus one because the 10-minute rest
            // exceeds 7, so 5.
            int maxQtr = (int) ts.TotalMinutes / 15;
            if ((int) ts.TotalMinutes % 15 > 7) {
              maxQtr++; // rounding
            }
            // Day index from the period start: truncation by default, banker's rounding with
            // customlist, and normal rounding with datefix, which matters when times are not exact
            // midnights.
            ds2 = sd - date1;
            if (customList) {
              arrDay = Convert.ToInt32(ds2.TotalDays);
            } else if (datefix) {
              arrDay = (int) Math.Round(ds2.TotalDays);
            } else {
              arrDay = (int) ds2.TotalDays;
            }
            if (trace) {
              dmp += "<br>ddiff=" + ds2.TotalDays + "|" + arrDay + "|" + startQtr + "|" + Convert.ToInt32(ds2.TotalDays) + "|" + (int) Math.Round(ds2.TotalDays);
            } 
            if (arrDay < 0) {
              arrDay = 0;
              startQtr = 0;
            }
            if (arrDay >= 31) {
              return;
            }
            arr[arrDay,startQtr] = calTip;
            // Past quarter 95 the item continues at quarter 0 of the next day, since startQtr + i
            // becomes 0; beyond day index 30 it stops.
            for (int i = 1; i < maxQtr; i++) {
              if (startQtr + i > 95) {
                arrDay++;
                if (arrDay > 30) {
                  return;
                }
                startQtr = (-1 * i);
              }
              arr[arrDay,startQtr + i] = calTip;
            }
            break;
          case 4: // year view
            // The year view counts weeks: 20 days gives 2, plus one more when the item ends in a
            // later month.
            maxHour = (int) ts.TotalDays / 7;
            if (ed.Month > sd.Month) {
              maxHour++;
            }
            ds2 = sd - date1;
            // A start in the year after date1 shifts the month base by 12: with yearStartMonth 4,
            // February next year gives 2 - (-8) = 10.
            int firstMonth = yearStartMonth; 
            if (sd.Year > date1.Year) { // this is a followup year
              firstMonth -= 12;
            }
            arrDay = sd.Month - firstMonth;

            // Day 20 gives week slot 2; days 28 to 31 are capped at slot 3.
            qtr2 = sd.Day / 7; 
            if (qtr2 > 3) {
              qtr2 = 3; 
            }
            if (trace)
            dmp += "<br>arrday=" + arrDay + "," + qtr2 + "," + ts.TotalDays + "," + maxHour;

            // Field 10 marks items whose real end falls in a later year, shown as a run-on mark on
            // the last month.
            if (realEnd.Year != sd.Year) {
              calTip += "|1"; // real end date in next year
            } else {
              calTip += "|0";
            }
            if (arrDay >= 12) {
              return;
            }
            if (arrDay < 0) {
              arrDay = 0;
              qtr2 = 0;
            }
            arr[arrDay,qtr2] = calTip;

            // Past slot 3 the item continues in the next month at slot 0.
            for (int i = 1; i < maxHour; i++) {
              if (qtr2 + i > 3) {
                arrDay++;
                if (arrDay > 30) {
                  return;
                }
                qtr2 = (-1 * i);
              }
              arr[arrDay,qtr2 + i] = calTip;
            }
            break;
          case 5: // QUARTER view
            // The quarter view counts whole days, rounded.
            maxHour = (int) Math.Round(ts.TotalDays,0);
            if (trace)
            dmp += "<br>duration=" + maxHour;
            ds2 = sd - date1;
            if (trace)
            dmp += "<br>quarter=" + quarter;
            // Weeks are counted from the quarter's first day: with quarter 1, the 17th of April is
            // 16 days in, week 2, column 2.
            DateTime quStart = new DateTime(sd.Year,quarter*3+1,1);
            if (trace)
            dmp += "<br>quarterstart=" + quStart.ToShortDateString();
            TimeSpan quDiff = sd - quStart; // span from start of quarter
            if (trace)
            dmp += "<br>quarterspan=" + quDiff.Days;
            int weekoffset = quDiff.Days / 7; // week offset in the quarter
            if (trace)
            dmp += "<br>weekoffset=" + weekoffset;
            qtr2 = quDiff.Days % 7; // day of the week in this quarter
            if (trace)
            dmp += "<br>arrday=" + weekoffset + "," + qtr2 + "," + ts.TotalDays + "," + maxHour;

            if (weekoffset >= 13) {
              return;
            }
            if (weekoffset < 0) {
              weekoffset = 0;
              qtr2 = 0;
            }
            arr[weekoffset,qtr2] = calTip;
            for (int i = 1; i < maxHour; i++) {
              // Past column 6 the item continues in the next week row at column 0.
              if (qtr2 + i > 6) { // max 7 columns
                weekoffset++;
                if (weekoffset > 30) {
                  return;
                }
                qtr2 = (-1 * i);
              }
              arr[weekoffset,qtr2 + i] = calTip;
              if (trace)
              dmp += "<br>arrday=" + weekoffset + "," + (qtr2 + i) + "," + ts.TotalDays + "," + maxHour;
            }
            break;
          default:  // MONTH view
            reason = 120;
            // Starts after EndHour are moved to the EndHour column.
            if (y > _EndHour) { // don't extend past endhour
              y = _EndHour;
            }
            // 2 hours 40 minutes gives 2 plus one for the rest of 30 minutes or more, so 3.
            maxHour = (int) ts.TotalHours;
            if ((int) ts.TotalMinutes % 60 >= 30) {
              maxHour++;  // rounding
            }
            // Month view items cover at least two hour cells so short ones stay visible.
            if (curView == 3 && maxHour < 2) {
              maxHour = 2;
            }
            ds2 = sd - date1;
            if (trace)
            dmp += "<br>offset=" + ds2 + "|" + ds2.TotalDays;
            
            // Field 10 marks items ending in a later month, for the run-on mark on the month's
            // last day.
            if (ed.Month != sd.Month) {
              calTip += "|1"; // real end date in next month
            } else {
              calTip += "|0";
            }
            // datefix uses the day of month directly, so the 5th is index 4 whatever the time of
            // day.
            if (customList) {
              arrDay = Convert.ToInt32(ds2.TotalDays);
            } else if (datefix) {
              arrDay = sd.Day - 1;
            } else {
              arrDay = (int) ds2.TotalDays;
            }
            if (trace) {
              dmp += "<br>arrday=" + arrDay + "," + y;
            } 
            if (arrDay >= 31) {
              return;
            }
            if (arrDay < 0) {
              arrDay = 0;
              y = 0;
            }
            arr[arrDay,y] = calTip;
            reason = 122;
            // Past hour 23 the item continues at hour 0 of the next day.
            for (int i = 1; i < maxHour; i++) {
              if (y + i > 23) { // apt continues to next day
                arrDay++;
                if (arrDay > 30) {
                  return;
                }
                y = (-1 * i);
              }
              arr[arrDay,y + i] = calTip;
            }
            break;
        }

      } 
      
      // fill empty (res) days (only if not filled already..)
      if (useReservations && !arrFilled && curView == 1 && sd > date1) {
        if (trace)
        dmp += "<br>FillEmptyArr:" + curDayID;
        // With reservations, an item starting after the shown day in a row with nothing filled yet
        // marks every working slot of the day with its start.
        for (int ht = _StartHour; ht <= _EndHour; ht++) {
          for (int qt = 0; qt < 4; qt++) {
            arr[ht,qt] = "$" + curDayID;
          }
        }
        arrFilled = true;
      }
    } // FillArr

    /// <summary>
    /// Appends one cell per unit of the period to mit, reading the group's slot array and merging
    /// runs of equal slots into colspan cells. A run continues while category and subject stay the
    /// same, so two adjacent items with the same subject and category become one cell. Each event
    /// cell gets a tooltip and, depending on the settings, an edit, details or new-item dialog
    /// handler.
    /// </summary>
    private void FillTheRow(string[,] arr, int rowCounter, string groupName) {
      reason = 200;
      string todayStyle = todaySty;
      if (_AlternateRowColors && rowCounter % 2 != 0) {
          todayStyle = todayStyAlt;
      }
      string style = cellStyle;
      if (_AlternateRowColors && rowCounter % 2 != 0) {
        style = cellStyAlt;
      }
      string weekendStyle = weekendSty;
      if (_AlternateRowColors && rowCounter % 2 != 0) {
          weekendStyle = weekendStyAlt;
      }
      string oldcalTip = "";
      // The [w] placeholder is replaced with a maximum width per cell.
      string infoDiv = "<div class=AETLinfo style='max-width:[w]px;margin-top:" + showInfoTopMargin + "px'>";
      string groupUrl = "";
      prtRow = "";
      string printedInfo = "";
      int lastEventId = 0;
      int startCell = -1;
      bool crossedWeek = false;
      // Counted per row, for the vertical scroll check in RenderContents.
      nbrRows++;
      if (trace) {
      dmp += "<br>Filling row..";
      }
      // "12;#Room A" gives groupUrl "12" for the dialogs' resource parameter and the name "Room
      // A".
      if (groupIsLookup) {
        int sepPos = groupName.IndexOf(";#");
        if (sepPos > 0) {
          groupUrl = groupName.Substring(0,sepPos);
          groupName = groupName.Substring(sepPos+2);
        }
      }
      // dt is only meaningful in the week and month views, where units are days; the other
      // branches ignore it for today and weekend styling.
      for (int r=0;r < nUnits; r++) {
        DateTime dt = date1.AddDays(r);
        if (curView == 4) {
          string quarterBorder = "";
          if (dt.Year == DateTime.Today.Year && r + dt.Month == DateTime.Today.Month) {
            quarterBorder = " vstroke"; 
          }
          mit += "<td class='AETLcell" + quarterBorder + "'>";
        } else if (curView == 5) {
          // The class carries row and unit numbers so a later week row can rename it when an event
          // crosses rows.
          mit += "<td class='AETLqcell AETLqcell" + rowCnt + r + "'>";
        } else if (dt == DateTime.Today && curView > 1 && !todaySuppress) {
          mit += "<td class='AETLcell AETLtoday' style='" + todayStyle + "'>";
        } else if ((dt.DayOfWeek == DayOfWeek.Saturday || dt.DayOfWeek == DayOfWeek.Sunday) && curView > 1 && curView != 5) {
          mit += "<td class='AETLcell AETLweekend' style='" + weekendStyle + "'>";
        } else {
          mit += "<td class=AETLcell style='" + style + "'>";  
        }
        // Each unit holds a nested one-row table whose cells are the merged runs.
        mit += "<table class=AETLevent border=0 cellpadding=0 cellspacing=0 width=100%><tr height=" + boxHeight + ">";

        string calInfo = "";
        bool runOn = false;
        int span = 0;
        int cat;
        int prevCat = 0;
        int col = -1;
        int prevCol = -1;
        string subject = "", prevSubject = "", prevTip = "";
        string color = "", prevColor = "", calId = "", prevId = "";
        string info = "", prevInfo = "", author = "", prevAuthor = "", maxRes = "", prevMaxRes = "";
        string detBtn, m;
        switch (curView) {
            
          case 1: // DAY View
            // The day view has four quarter-hour cells per hour, read from the hour row StartHour
            // + r.
            for (int n=0; n <= 3; n++) {
              if (trace)
              dmp += "<br>" + r + "," + n + "=" + arr[r + _StartHour,n];
              // Slots starting with "$" are reservation markers and render as free slots.
              if (!string.IsNullOrEmpty(arr[r + _StartHour,n]) && !arr[r + _StartHour,n].StartsWith("$")) {
                string[] d = (arr[r + _StartHour,n]).Split('|');
                int cati = int.Parse(d[0]);
                if (!tooltipUseExtraColumn) {
                  calInfo = d[3] + "\n" + d[2];
                }
                if (tooltipShowLocation && !tooltipUseExtraColumn && !string.IsNullOrEmpty(d[1])) {
                    calInfo += "\n" + d[1];
                }
                if (!string.IsNullOrEmpty(d[6])) { // additional fields
                  if (tooltipUseExtraColumn) {
                  calInfo = d[6];
                  } else {
                  calInfo += "\n" + d[6];
                  }
                }
                if (trace) {
                  calInfo += "\n" + d[7];
                }
                if (cati >= 0 && !tooltipUseExtraColumn) {
                    calInfo += "\n(" + catNames[cati] + ")";
                }
                // Single quotes are swapped for backticks because the title and onclick attributes
                // are single-quoted.
                calInfo = calInfo.Replace("'","`");
                string brdr = "";
                // A white left border separates an event from a different neighbour.
                if (calInfo != oldcalTip) {
                  brdr = "border-left:2px solid white;";
                }
                string href = "";
                // With the editown option only the current user's items get click handlers.
                if (!editOwn || d[8] == "1") {
                  if (!string.IsNullOrEmpty(editFormUrl)) {
                    string calMaxRes = "";
                    if (useReservations && !string.IsNullOrEmpty(d[7])) {
                      calMaxRes = d[7];
                    }
                    // The item ID is appended directly, so an editform template must end where the
                    // ID belongs.
                    string clickMenu = editFormUrl + d[5] + "&resource=" + groupUrl + "&group=" + groupName + "&max=" + calMaxRes;
                    href = "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + clickMenu + "', title:'" + JsStringEncode(localeString[11]) + "', dialogReturnValueCallback:aetlwpRefreshCallback})}tdql1();\"";
                    brdr += "cursor:pointer;";
                  } else if (!string.IsNullOrEmpty(detailsViewURL)) {
                    // Inside an iframe host openItem navigates the frame instead of opening a
                    // modal dialog.
                    if (isSPFx) {
                        href = "onclick=\"openItem('" + detailsViewURL + sourceUrl + dvID + d[5] + "');\" href='#'";
                    } else {
                        href = "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + detailsViewURL + sourceUrl + dvID + d[5] + "', title:'" + JsStringEncode(localeString[11]) + "', dialogReturnValueCallback:aetlwpRefreshCallback})}tdql1();\"";
                    }
                    brdr += "cursor:pointer;";
                  }
                }
                string dispInfo = "&nbsp;";
                if (showInfo && calInfo != oldcalTip) {
                  dispInfo = infoDiv.Replace("[w]","50") + d[infoColumnIndex] + "</div>";
                }
                mit += "<td style='" + brdr + "background-color:" + d[4] + "' width=25% title='" + calInfo + "' " + href + ">" + dispInfo + "</td>";
                // Each distinct event is added once to the print list for this row.
                if (calInfo != printedInfo) {
                  prtRow += "<li>" + calInfo + "</li>";
                  printedInfo = calInfo;
                }
              } else {
                string subBrdr = "";
                if (n < 3) {
                  subBrdr = "border-right:1px solid #ddd;";
                }
                string dateVal = "";
                string resVal = "";
                if (!string.IsNullOrEmpty(newFormUrl)) {
                  subBrdr += "cursor:pointer;";
                  // Hour 9 and quarter 2 give "9:30", appended to the new form URL that ends with
                  // the date.
                  string tUrl = (r + _StartHour) + ":" + string.Format("{0:D2}",(n * 15));
                  dateVal = localeString[3] + " " + tUrl;
                  string curResource = "";
                  if (useReservations) {
                    // With reservations, the '$' is dropped and the value is passed as max; an
                    // empty slot passes the first day of the next month.
                    if (!string.IsNullOrEmpty(arr[r + _StartHour,n])) {
                      curResource = arr[r + _StartHour,n].Substring(1);
                    } else {
                      curResource = new DateTime(curDate.Year,curDate.Month,1).AddMonths(1).ToString();
                    }
                    if (trace)
                    dateVal += "\n" + curResource;
                  }
                  string fillForm = newFormUrl;
                  // A form URL containing "AEFormDialog" also gets an end time one hour later and
                  // the resource, group and max values.
                  if (newFormUrl.Contains("AEFormDialog")) {
                  fillForm += " " + tUrl + "&endtime=" + curDate.ToShortDateString() + " " + (r + _StartHour + 1) + ":00" + "&resource=" + groupUrl + "&group=" + groupName + "&max=" + curResource; 
                  } else {
                  fillForm += tUrl; 
                  }
                  resVal = "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + fillForm + "', title:'" + JsStringEncode(localeString[4] + ": " + groupName) + "', dialogReturnValueCallback:function(dialogResult){SP.UI.ModalDialog.RefreshPage(dialogResult)}})}tdql1();\"";
                }
                mit += "<td style='" + subBrdr + "' width=25% title='" + dateVal + "' " + resVal + ">&nbsp;</td>";
              }
              // Remembered so the next quarter cell knows whether it starts a different event.
              oldcalTip = calInfo;
            }
            break;

          case 2: // WEEK View
            // One step per quarter hour from StartHour*4 to EndHour*4 inclusive, matching nCells.
            for (int u = _StartHour * 4 ; u <= _EndHour * 4; u++) {
              if (!string.IsNullOrEmpty(arr[r,u])) {
                string[] d = (arr[r,u]).Split('|');
                cat = int.Parse(d[0]);
                if (!tooltipUseExtraColumn) {
                  calInfo = d[3] + "\n" + d[2];
                }
                if (!tooltipUseExtraColumn && !string.IsNullOrEmpty(d[1])) {
                  calInfo += "\n" + d[1];
                }
                if (!string.IsNullOrEmpty(d[6])) { // additional fields
                  if (tooltipUseExtraColumn) {
                    calInfo = d[6];
                  } else {
                    calInfo += "\n" + d[6];
                  }
                }
                if (!tooltipUseExtraColumn && cat >= 0) {
                  calInfo += "\n(" + catNames[cat] + ")";
                }
                calInfo = calInfo.Replace("'","`");
                subject = d[2];
                color = d[4];
                calId = d[5];
                author = d[8];
                maxRes = d[7];
                info = d[infoColumnIndex];
              } else {
                // -2 marks an empty slot, so empty runs and uncategorized events (-1) stay
                // distinct.
                cat = -2; // no event here (-1 is an event without a category)
              }
              // The first slot only seeds the run state; it is counted by the comparison below.
              if (u == _StartHour * 4) {
                span = 0;
                prevCat = cat;
                prevSubject = subject;
                prevTip = calInfo;
                prevColor = color;
                prevId = calId;
                prevAuthor = author;
                prevMaxRes = maxRes;
                prevInfo = info;
              }
              if (cat == prevCat && subject == prevSubject) {
                span++;
              } else {
                if (prevCat == -2) {
                  // Width is integer percent of nCells, e.g. 4 of 45 cells gives 8.
                  mit += "<td colspan=" + span + " width=" + (100 * span / nCells) + "%></td>"; 
                } else {
                  detBtn = "";
                  m = "";
                  if (!editOwn || prevAuthor == "1") {
                    if (!string.IsNullOrEmpty(editFormUrl)) {
                      string calMaxRes = "";
                      if (useReservations && !string.IsNullOrEmpty(prevMaxRes)) {
                        calMaxRes = prevMaxRes;
                      }
                      string clickMenu = editFormUrl + prevId + "&resource=" + groupUrl + "&group=" + groupName + "&max=" + calMaxRes;
                      detBtn = "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + clickMenu + "', title:'" + JsStringEncode(localeString[11]) + "', dialogReturnValueCallback:aetlwpRefreshCallback})}tdql1();\"";
                      m += "cursor:pointer;";
                    } else if (!string.IsNullOrEmpty(detailsViewURL)) {
                      if (isSPFx) {
                          detBtn = "onclick=\"openItem('" + detailsViewURL + sourceUrl + dvID + prevId + "');\" href='#'";
                      } else {
                          detBtn = "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + detailsViewURL + sourceUrl + dvID + prevId + "', title:'" + JsStringEncode(localeString[11]) + "', dialogReturnValueCallback:aetlwpRefreshCallback})}tdql1();\"";
                      }
                      m = "cursor:pointer;";
                    }
                  }
                  string detDsp = "&nbsp;";
                  if (showInfo && oldcalTip != calInfo) {
                    // The info box width grows with the run, e.g. 8 cells give 23px.
                    detDsp = infoDiv.Replace("[w]",(span*2+7).ToString()) + prevInfo + "</div>";
                  }
                  mit += "<td colspan=" + span + " width=" + (100 * span / nCells) + "% style='" + m + "background-color:" + prevColor + "' title='" + prevTip + "' " + detBtn + ">" + detDsp + "</td>"; 
                }
                prevCat = cat;
                prevSubject = subject;
                prevTip = calInfo;
                prevColor = color;
                prevId = calId;
                prevAuthor = author;
                prevMaxRes = maxRes;
                prevInfo = info;
                span = 1;
              }
            }
            // After the loop the last run is written; its values equal the current ones, so those
            // are used here.
            if (prevCat == -2) {
              mit += "<td colspan=" + span + " width=" + (100 * span / nCells) + "%></td>"; 
            } else {
              detBtn = "";
              m = "";
              if (!editOwn || author == "1") {
                if (!string.IsNullOrEmpty(editFormUrl)) {
                  string calMaxRes = "";
                  if (useReservations && !string.IsNullOrEmpty(prevMaxRes)) {
                    calMaxRes = maxRes;
                  }
                  string clickMenu = editFormUrl + calId + "&resource=" + groupUrl + "&group=" + groupName + "&max=" + calMaxRes;
                  detBtn = "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + clickMenu + "', title:'" + JsStringEncode(localeString[11]) + "', dialogReturnValueCallback:aetlwpRefreshCallback})}tdql1();\"";
                  m += "cursor:pointer;";
                } else if (!string.IsNullOrEmpty(detailsViewURL)) {
                  if (isSPFx) {
                      detBtn = "onclick=\"openItem('" + detailsViewURL + sourceUrl + dvID + calId + "');\" href='#'";  
                  } else {
                      detBtn = "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + detailsViewURL + sourceUrl + dvID + calId + "', title:'" + JsStringEncode(localeString[11]) + "', dialogReturnValueCallback:aetlwpRefreshCallback})}tdql1();\"";
                  }
                  m = "cursor:pointer;";
                }
              }
              string detDsp = "&nbsp;";
              if (showInfo) {
                detDsp = infoDiv.Replace("[w]",(span*2+7).ToString()) + info + "</div>";
              }
              mit += "<td class=AETLbox colspan=" + span + " width=" + (100 * span / nCells) + "% style='" + m + "background-color:" + prevColor + "' title='" + calInfo + "' " + detBtn + ">" + detDsp + "</td>"; 
            }
            oldcalTip = calInfo;
            break;

          case 3: // MONTH View
            // One step per hour from StartHour to EndHour inclusive, matching nCells.
            for (int u = _StartHour; u <= _EndHour; u++) {
              if (!string.IsNullOrEmpty(arr[r,u])) {
                string[] d = (arr[r,u]).Split('|');
                // Field 10 tells whether the item runs into the next month.
                runOn = d[10] == "1";
                if (!tooltipUseExtraColumn) {
                  calInfo = d[3] + "\n" + d[2];
                }
                if (!tooltipUseExtraColumn && !string.IsNullOrEmpty(d[1])) {
                  calInfo += "\n" + d[1];
                }
                if (!string.IsNullOrEmpty(d[6])) {
                  if (tooltipUseExtraColumn) {
                    calInfo = d[6];
                  } else {
                    calInfo += "\n" + d[6];
                  }
                }
                calInfo = calInfo.Replace("'","`"); // don't disturb the flow..
                cat = int.Parse(d[0]);
                subject = d[2];
                color = d[4];
                calId = d[5];
                author = d[8];
                maxRes = d[7];
                info = d[infoColumnIndex];
              } else {
                cat = -2;
              }
              if (u == _StartHour) {
                span = 0;
                prevCat = cat;
                prevSubject = subject;
                prevTip = calInfo;
                prevColor = color;
                prevId = calId;
                prevAuthor = author;
                prevMaxRes = maxRes;
                prevInfo = info;
              }
              if (cat == prevCat && subject == prevSubject) {
                span++;
              } else {
                if (prevCat == -2) {
                  mit += "<td colspan=" + span + " width=" + (100 * span / nCells) + "%></td>"; 
                } else {
                  detBtn = "";
                  m = "";
                  if (!editOwn || prevAuthor == "1") {
                    if (!string.IsNullOrEmpty(editFormUrl)) {
                      string calMaxRes = "";
                      if (useReservations && !string.IsNullOrEmpty(prevMaxRes)) {
                        calMaxRes = prevMaxRes;
                      }
                      string clickMenu = editFormUrl + prevId + "&resource=" + groupUrl + "&group=" + groupName + "&max=" + calMaxRes;
                      detBtn = "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + clickMenu + "', title:'" + JsStringEncode(localeString[11]) + "', dialogReturnValueCallback:aetlwpRefreshCallback})}tdql1();\"";
                      m += "cursor:pointer;";
                    } else if (!string.IsNullOrEmpty(detailsViewURL)) {
                      if (isSPFx) {
                          detBtn = "onclick=\"openItem('" + detailsViewURL + sourceUrl + dvID + prevId + "');\" href='#'";  
                      } else {
                          detBtn = "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + detailsViewURL + sourceUrl + dvID + prevId + "', title:'" + JsStringEncode(localeString[11]) + "', dialogReturnValueCallback:aetlwpRefreshCallback})}tdql1();\"";
                      }
                      m = "cursor:pointer;";
                    }
                  }
                  string remark = "&nbsp;";
                  // With 12 cells a run of 3 gives 25 percent and, with cellMinWidth 18, an info
                  // width of 4, capped at 30.
                  int tdp = 100 * span / nCells;
                  if (showInfo && oldcalTip != calInfo) {
                    int tdw = tdp * cellMinWidth / 100;
                    if (tdw > 30) {
                      tdw = 30;
                    }
                    remark = infoDiv.Replace("[w]",tdw.ToString()) + prevInfo + "</div>";
                  }
                  mit += "<td colspan=" + span + " width=" + tdp + "% style='" + m + "background-color:" + prevColor + "' title='" + prevTip + "' " + detBtn + ">" + remark + "</td>"; 
                }
                prevCat = cat;
                prevSubject = subject;
                prevTip = calInfo;
                prevColor = color;
                prevId = calId;
                prevAuthor = author;
                prevMaxRes = maxRes;
                prevInfo = info;
                span = 1;
              }
            }
            if (prevCat == -2) {
              mit += "<td colspan=" + span + " width=" + (100 * span / nCells) + "%></td>"; 
            } else {
              detBtn = "";
              m = "";
              if (!editOwn || author == "1") {
                if (!string.IsNullOrEmpty(editFormUrl)) {
                  string calMaxRes = "";
                  if (useReservations && !string.IsNullOrEmpty(prevMaxRes)) {
                    calMaxRes = maxRes;
                  }
                  string clickMenu = editFormUrl + calId + "&resource=" + groupUrl + "&group=" + groupName + "&max=" + calMaxRes;
                  detBtn = "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + clickMenu + "', title:'" + JsStringEncode(localeString[11]) + "', dialogReturnValueCallback:aetlwpRefreshCallback})}tdql1();\"";
                  m += "cursor:pointer;";
                } else if (!string.IsNullOrEmpty(detailsViewURL)) {
                  if (isSPFx) {
                      detBtn = "onclick=\"openItem('" + detailsViewURL + sourceUrl + dvID + calId + "');\" href='#'";
                  } else {
                      detBtn = "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + detailsViewURL + sourceUrl + dvID + calId + "', title:'" + JsStringEncode(localeString[11]) + "', dialogReturnValueCallback:aetlwpRefreshCallback})}tdql1();\"";
                  }
                  m = "cursor:pointer;";
                }
              }
              string remark = "&nbsp;";
              int tdp = 100 * span / nCells;
              if (showInfo) {
                int tdw = tdp * cellMinWidth / 100;
                if (tdw > 30) {
                  tdw = 30;
                }
                remark = infoDiv.Replace("[w]",tdw.ToString()) + info + "</div>";
              } else if (runOn && r == nUnits -1) {
                remark += ">";
                m += "text-align:right;padding-right:1px;";
              }
              mit += "<td class=AETLbox colspan=" + span + " width=" + tdp + "% style='" + m + "background-color:" + prevColor + "' title='" + calInfo + "' " + detBtn + ">" + remark + "</td>"; 
            }
            break;

          case 4: // YEAR View
            // Four week slots per month, matching nCells 4.
            for (int w = 0; w <= 3; w++) {
              if (fulltrace) {
                dmp += "<br>" + r + "|" + w + "=" + arr[r,w];
              }
              if (!string.IsNullOrEmpty(arr[r,w])) {
                string[] d = (arr[r,w]).Split('|');
                runOn = d[10] == "1";
                if (!tooltipUseExtraColumn) {
                  calInfo = d[3] + "\n" + d[2];
                }
                if (!tooltipUseExtraColumn && !string.IsNullOrEmpty(d[1])) {
                  calInfo += "\n" + d[1];
                }
                if (!string.IsNullOrEmpty(d[6])) {
                  if (tooltipUseExtraColumn) {
                    calInfo = d[6];
                  } else {
                    calInfo += "\n" + d[6];
                  }
                }
                calInfo = calInfo.Replace("'","`");
                cat = int.Parse(d[0]);
                subject = d[2];
                color = d[4];
                calId = d[5];
              } else {
                cat = -2;
              }
              if (w == 0) {
                span = 0;
                prevCat = cat;
                prevSubject = subject;
                prevTip = calInfo;
                prevColor = color;
                prevId = calId;
              }
              if (cat == prevCat && subject == prevSubject) {
                span++;
              } else {
                if (prevCat == -2) {
                  mit += "<td colspan=" + span + " width=" + (100 * span / nCells) + "%></td>"; 
                } else {
                  detBtn = "";
                  m = "";
                  // Runs of length zero are not written.
                  if (span > 0 && !string.IsNullOrEmpty(detailsViewURL)) {
                    if (isSPFx) {
                        detBtn = "onclick=\"openItem('" + detailsViewURL + sourceUrl + dvID + prevId + "');\" href='#'";
                    } else {
                        detBtn = "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + detailsViewURL + sourceUrl + dvID + prevId + "', title:'" + JsStringEncode(localeString[11]) + "', dialogReturnValueCallback:aetlwpRefreshCallback})}tdql1();\"";
                    }
                    m = "cursor:pointer;";
                  }
                  if (span > 0) {
                    mit += "<td colspan=" + span + " width=" + (100 * span / nCells) + "% style='" + m + "background-color:" + prevColor + "' title='" + prevTip + "' " + detBtn + "></td>";
                  }
                }
                prevCat = cat;
                prevSubject = subject;
                prevTip = calInfo;
                prevColor = color;
                prevId = calId;
                span = 1;
              }
            }
            if (prevCat == -2) {
              mit += "<td colspan=" + span + " width=" + (100 * span / nCells) + "%></td>"; 
            } else {
              detBtn = "";
              m = "";
              if (span > 0 && !string.IsNullOrEmpty(detailsViewURL)) {
                if (isSPFx) {
                    detBtn = "onclick=\"openItem('" + detailsViewURL + sourceUrl + dvID + calId + "');\" href='#'";
                } else {
                    detBtn = "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + detailsViewURL + sourceUrl + dvID + calId + "', title:'" + JsStringEncode(localeString[11]) + "', dialogReturnValueCallback:aetlwpRefreshCallback})}tdql1();\"";
                }
                m = "cursor:pointer;";
              }
              string remark = "";
              // A run-on item in the last month shows a right-aligned ">".
              if (runOn && r == nUnits - 1) {
                if (trace) {
                  dmp += "..YESSS";
                }
                remark = ">";
                m += "text-align:right;padding-right:1px;";
              }
              if (span > 0) {
                mit += "<td class=AETLbox colspan=" + span + " width=" + (100 * span / nCells) + "% style='" + m + "background-color:" + prevColor + "' title='" + calInfo + "' " + detBtn + ">" + remark + "</td>";
              }
            }
            break;

          case 5: // QUARTER View
            // Seven day columns per week row.
            for (int w = 0; w < 7; w++) {
              if (trace && !string.IsNullOrEmpty(arr[r,w])) {
                dmp += "<br>" + r + "|" + w + "=" + arr[r,w];
              }
              if (!string.IsNullOrEmpty(arr[r,w])) {
                string[] d = (arr[r,w]).Split('|');
                if (!tooltipUseExtraColumn) {
                  calInfo = d[3] + "\n" + d[2];
                }
                if (!tooltipUseExtraColumn && !string.IsNullOrEmpty(d[1])) {
                  calInfo += "\n" + d[1];
                }
                if (!string.IsNullOrEmpty(d[6])) {
                  if (tooltipUseExtraColumn) {
                    calInfo = d[6];
                  } else {
                    calInfo += "\n" + d[6];
                  }
                }
                calInfo = calInfo.Replace("'","`");
                cat = int.Parse(d[0]);
                subject = d[2];
                color = d[4];
                calId = d[5];
                int eventId = int.Parse(calId);
                col = w;
                // If the same item held a slot in the previous week row and now starts at column
                // 0, the earlier row's cell classes are renamed to AETLcrossing, which
                // RenderContents styles without a right border, so the item looks continuous.
                if (lastEventId == 0) {
                  lastEventId = eventId;
                  startCell = r;
                }
                if (lastEventId == eventId && r == startCell + 1 && w == 0) {
                  // event continues from the previous week row
                  mit = mit.Replace("AETLqcell" + rowCnt + startCell, "AETLcrossing");
                  mit = mit.Replace("AETLquart" + rowCnt + startCell + 6, "AETLcrossing");
                  crossedWeek = true;
                } else {
                  lastEventId = eventId;
                  startCell = r;
                }
              } else {
                cat = -2;
              }
              if (w == 0) {
                span = 0;
                prevCat = cat;
                prevSubject = subject;
                prevTip = calInfo;
                prevColor = color;
                prevId = calId;
                prevCol = col;
              }
              if (cat == prevCat && subject == prevSubject) {
                span++;
              } else {
                if (prevCat == -2) {
                  // 14.286 percent per day column, formatted with a '.' decimal separator, e.g. 3
                  // columns give 42.858.
                  mit += "<td colspan=" + span + " width=" + (14.286 * span).ToString(nfi) + "%></td>";
                } else {
                  detBtn = "";
                  m = "";
                  if (span > 0 && !string.IsNullOrEmpty(detailsViewURL)) {
                    if (isSPFx) {
                        detBtn = "onclick=\"openItem('" + detailsViewURL + sourceUrl + dvID + prevId + "');\" href='#'";
                    } else {
                        detBtn = "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + detailsViewURL + sourceUrl + dvID + prevId + "', title:'" + JsStringEncode(localeString[11]) + "', dialogReturnValueCallback:aetlwpRefreshCallback})}tdql1();\"";
                    }
                    m = "cursor:pointer;";
                  }
                  // One-day runs get a white right border; runs starting at column 0 get a white
                  // left border unless they continue the previous row.
                  if (span == 1) {
                    m += "border-right:1px solid white;";
                  }
                  if (prevCol == 0 && !crossedWeek) {
                    m += "border-left:1px solid white;";
                  }
                  if (span > 0) {
                    dmp += "...AAA " + prevCol + "|id=" + prevId + "|crossed=" + crossedWeek;
                    mit += "<td class='AETLquarter AETLquart" + rowCnt + r + "6' colspan=" + span + " width=" + (14.286 * span).ToString(nfi) + "% style='" + m + "background-color:" + prevColor + "' title='" + prevTip + "' " + detBtn + "></td>";
                    if (crossedWeek) {
                      crossedWeek = false;
                    }
                  }
                }
                prevCat = cat;
                prevSubject = subject;
                prevTip = calInfo;
                prevColor = color;
                prevId = calId;
                prevCol = col;
                span = 1;
              }
            }
            if (prevCat == -2) {
              mit += "<td colspan=" + span + " width=" + (14.286 * span).ToString(nfi) + "%></td>";
            } else {
              detBtn = "";
              m = "";
              if (span > 0 && !string.IsNullOrEmpty(detailsViewURL)) {
                if (isSPFx) {
                    detBtn = "onclick=\"openItem('" + detailsViewURL + sourceUrl + dvID + calId + "');\" href='#'";
                } else {
                    detBtn = "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + detailsViewURL + sourceUrl + dvID + calId + "', title:'" + JsStringEncode(localeString[11]) + "', dialogReturnValueCallback:aetlwpRefreshCallback})}tdql1();\"";
                }
                m += "cursor:pointer;";
              }
              if (span == 1) {
                m += "border-right:1px solid white;";
              }
              if (span > 0) {
                dmp += "...BBB";
                mit += "<td class='AETLquarter AETLquart" + rowCnt + r + "6' colspan=" + span + " width=" + (14.286 * span).ToString(nfi) + "% style='" + m + "background-color:" + prevColor + "' title='" + calInfo + "' " + detBtn + "></td>";
              }
            }
            break;
        }
        // Closes the nested table and the unit cell.
        mit += "</tr></table></td>";
      }
      if (trace) {
        dmp += "<hr>";
      }
    }

    private static string JsStringEncode(string s) {
      System.Text.StringBuilder sb = new System.Text.StringBuilder();
      foreach (char c in s) {
        if (char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.') {
          sb.Append(c);
        } else {
          sb.AppendFormat("\\u{0:x4}", (int) c);
        }
      }
      return sb.ToString();
    }

    /// <summary>
    /// Writes the output built in OnPreRender after storing view and date in the session, then adds
    /// the header, tabs, legend, footer, scripts and styles. The session values are read back first
    /// by CreateChildControls on the next request.
    /// </summary>
    protected override void RenderContents(HtmlTextWriter writer) {
      if (isDisabled) {
        return;
      }
      if (_PageReload == 9998) {
        writer.Write("Web Part disabled");
        return;
      }
      if (trace)
      dmp += "<li><b>OnRender</b>"; // dump
      // Saving here, after the click handlers ran, makes the next request restore the view and
      // date the user ended on.
      if (sessionState) {
        // save the current settings to the session
        try {
          HttpContext.Current.Session[vsCurView] = curView;
          HttpContext.Current.Session[vsCurDate] = curDate;
        } catch (Exception e) {
            dmp += "<li>Session Set Error:" + e.Message; 
        }
      }

      // Add header html
      if (!string.IsNullOrEmpty(wpHeader)) {
        writer.Write(wpHeader);
      }

      // The tabs are written above the calendar; the active one is styled by the CSS rule added
      // further down.
      if (hasViewTabs && !String.IsNullOrEmpty(viewTabs)) {
        writer.Write("<table class=AETLViews style='height:25px;background-color:#eee'><tr>" + viewTabs + "</tr></table><div style='height:1px;width:100%;border-top:1px solid #ccc;margin-top:2px'></div>");
      }

      // The print copy is appended to lit before lit fills the calendar literal, so it is written
      // in the page, hidden, for printAETL to copy.
      if (_PrintButton) {
        lit += "<div id='AETLprint' style='display:none'><span style='font-size:20px;font-weight:bold'>" + prtHeader + "</span><hr style='height:4px;background:gray'>" + prt + "</div>"; 
        if (trace) {
        dmp += "<li>" + prt.Replace("<","[").Replace(">","]");
        }
      }

      // When OnPreRender finished and the licence condition holds, the calendar literal gets lit
      // and all child controls, buttons included, are rendered; otherwise only the messages in lit
      // are written, without buttons.
      if (noErrors && (Licensed > 0 || isSPFx)) { 
        calendarBox.Text = lit;
        this.EnsureChildControls();
        this.RenderChildren(writer);

        // show the category legend ?
        bool showLegend = _ShowFreeBusyLegend;
        // Tile views show the legend whenever a category column is set, and legend=0 in the query
        // string hides it in any case.
        if (isTile && !string.IsNullOrEmpty(category)) {
          showLegend = true;
        }

        if (System.Web.HttpContext.Current.Request.QueryString["legend"] == "0") {
          showLegend = false;
        }

        if (showLegend) {
          string catLine = "";
          for (int n=0;n < catNames.Count;n++) {
            catLine += "<td width=14><div style='width:14px;height:14px;margin-left:5px;margin-top:2px;background-color:" + catColors[n] + "'>&nbsp;</div></td><td>&nbsp;" + catNames[n] + "&nbsp;&nbsp;</td>";
          }
          string mt = "";
          if (statusBarOnTop) {
            mt = ";margin-top:7px";
          }
          writer.Write("<div class=AETLlegend style='float:right" + scrollMargin + mt + "'><table cellpadding=0 cellspacing=2><tr>" + catLine + "</tr></table></div>");
        }
      } else {
        writer.Write(lit + "<br>");
      }

      // {date} becomes today's short date and {time} the current long time.
      if (!string.IsNullOrEmpty(_Footer)) { // add footer..
        string fTemp = _Footer;
        fTemp = fTemp.Replace("{date}",string.Format("{0:d}",DateTime.Today));
        fTemp = fTemp.Replace("{time}",string.Format("{0:T}",DateTime.Now));
        writer.Write("<div><br/><br/>"+fTemp+"</div>");
      }
      // The evaluation notice appears while the evaluation days run.
      if (lic != "") {
        writer.Write("<br><br><div>" + lic + "<br/><b><a href='http://www.vendor.example/apps/page.asp?Q=5778'><font color=#cc0000>Evaluation Version</font></a></b> (&copy; 2024 <a href='http://www.vendor.example'>EXAMPLE SOFTWARE LTD</a>)</div>");
      }

      // Reloads the page after the interval, e.g. 5 minutes gives 300000 ms; instanceID keeps the
      // function name unique per instance.
      if (_PageReload > 0 && _PageReload != 9999) {
        string refresh = "";
        refresh += "<script type=\"text/javascript\">\n";
        refresh += "function AETLpageReload" + instanceID + "() {\n";
        refresh += "  u = location.href;";
        refresh += "  location.href = u;";
        refresh += "}\n";
        refresh += "setTimeout(\"AETLpageReload" + instanceID + "();\"," + (_PageReload * 60000) + ");\n";
        refresh += "</script>\n";
        writer.Write(refresh);
      }
          
      //SP2010 modal dialog
      if (SPVersion >= 14) {
        // Defines the two callbacks the dialog handlers name: aetlwpRefreshCallback reloads the
        // current URL and AETLRefreshCallback refreshes through the dialog API, both only when the
        // return value is undefined or neither null nor "0". The last line loads the dialog script
        // on demand.
        if (!string.IsNullOrEmpty(detailsViewURL) || _AddNewItem) {
            string modalScript = "<script type=\"text/javascript\">\n";
            modalScript += "function aetlwpRefreshCallback(dialogResult, returnValue) {\n";
            if (fulltrace) {
            modalScript += "alert(returnValue);\n";
            }
            modalScript += "  if (typeof returnValue === 'undefined' || (returnValue != null && returnValue != '0')) location.href = '" + JsStringEncode(HttpContext.Current.Request.Url.PathAndQuery) + "';\n";
            modalScript += "};\n";
            modalScript += "function AETLRefreshCallback(dialogResult, returnValue) {\n";
            if (fulltrace) {
              modalScript += "alert(returnValue);\n";
            }
            modalScript += "  if (typeof returnValue === 'undefined' || (returnValue != null && returnValue != '0')) SP.UI.ModalDialog.RefreshPage(dialogResult);\n";
            modalScript += "};\n";
            modalScript += "SP.SOD.executeFunc('sp.ui.dialog.js', 'SP.UI.ModalDialog.showModalDialog', null);\n";
            modalScript += "</script>\n";
          writer.Write(modalScript);
        }
      }

      if (_PrintButton) {
        // build the print window
        string uag = (System.Web.HttpContext.Current.Request.UserAgent ?? "").ToLower();
        // A "useragent" query string value replaces the browser's user agent for choosing the
        // print script.
        string uagOverride = System.Web.HttpContext.Current.Request.QueryString["useragent"];
        if (!string.IsNullOrEmpty(uagOverride)) {
          uag = uagOverride;
        }
        bool isChrome = uag.Contains("chrome/");
        
        if (trace)
        dmp += "<li>UserAgent=" + uag + "|Chrome=" + isChrome;
        string prtScript = "<script type='text/javascript'>";
        // The Chrome variant copies the page head and the hidden print copy into a new window by
        // setting innerHTML.
        if (isChrome) { //chrome has performance issues and throws a browser alert 
          prtScript += "function printAETL() {\r\n" +
                        "var printingHead = '';\r\n" +
                        "if (document.getElementsByTagName != null) {\r\n" +
                          "var HeadData= document.getElementsByTagName('HEAD');\r\n" +
                          "if (HeadData.length > 0)\r\n" +
                          "printingHead += HeadData[0].innerHTML;\r\n" +
                        "}\r\n" +
                        "var printingHTML = '<body style=\\\"background-color:white\\\">\\n';\r\n" +
                        "printingHTML += '<div class=ms-WPBody>';\r\n" +
                        "var wpData = document.getElementById('AETLprint').innerHTML;\r\n" +
                        "printingHTML += wpData;\r\n" +
                        "printingHTML += '</div></body>';\r\n" +
                        "var printWindow = window.open('','PrintWebPart','toolbar,width=800,height=600,scrollbars,resizable,menubar');\r\n" +
                        "printWindow.document.head.innerHTML = printingHead;\r\n" +
                        "printWindow.document.body.innerHTML = printingHTML;\r\n" +
                        "printWindow.document.close();\r\n" +
                        "printWindow.focus();\r\n" +
                        "printWindow.print();\r\n" +
                      "}</script>";
        } else {
          // The other variant writes a full document into a new, uniquely named window, removing
          // script tags from the copied head first.
          prtScript += "function printAETL() {\r\n" +
                        "var printingHTML = '<HTML><HEAD>\\n';\r\n" +
                        "if (document.getElementsByTagName != null) {\r\n" +
                          "var HeadData= document.getElementsByTagName('HEAD');\r\n" +
                          "if (HeadData.length > 0) {\r\n" +
                          "var head = HeadData[0].innerHTML;\r\n" +
                          "head = head.replace(/<\\s*script[^>]*>[\\s\\S]*?(<\\s*\\/script[^>]*>|$)/ig, '');\r\n" + // strip scripts first
                          "printingHTML += head;\r\n" +
                        "}\r\n" +
                        "}\r\n" +
                        "printingHTML += '\\n</HEAD><BODY style=\\\"background-color:white\\\">\\n';\r\n" +
                        "printingHTML += '<div class=ms-WPBody>';\r\n" +
                        "var wpData = document.getElementById('AETLprint').innerHTML;\r\n" +
                        "printingHTML += wpData;\r\n" +
                        "printingHTML += '</div></BO';\r\n" +
                        "printingHTML += 'DY></HTML>';\r\n" +
                        "var uniqueName = new Date();\r\n" +
                        "var windowName = 'PrintWebPart' + uniqueName.getTime();\r\n" +
                        "var printWindow = window.open('',windowName,'toolbar,width=800,height=600,scrollbars,resizable,menubar');\r\n" +
                        "printWindow.document.open();\r\n" +
                        "printWindow.document.write(printingHTML);\r\n" +
                        "printWindow.document.close();\r\n" +
                        "printWindow.focus();\r\n" +
                        "printWindow.print();\r\n" +
                      "}</script>";

        }
        writer.Write(prtScript);
      } // print script

      // For vertical scrolling the body scrolls with 18px per row, e.g. 10 rows give 180px; the
      // header is narrowed by 17px when there are more rows than visible, leaving room for the
      // scrollbar.
      if (verticalScroll) {
          if (trace)
          dmp += "<li>NbRows=" + nbrRows;
        string verticalScrollStyle = ".AETLbody tr {display:table;width:100%} .AETLbody {display:block;overflow-x:hidden;overflow-y:auto;height:" + (18 * verticalRows) + "px}";
        if (nbrRows > verticalRows) {
            verticalScrollStyle += " .AETLtable thead {display:table;width:calc(100% - 17px)}";
        } else {
          verticalScrollStyle += " .AETLtable thead {display:table;width:100%}";
        }
        // Fixed column widths keep header and body aligned once they are displayed as separate
        // tables: six columns of 16.667 percent with hidden weekends, eight of 12.5 percent
        // otherwise.
        if (curView == 2) {
          if (_HideWeekend) {
            verticalScrollStyle += " .AETLfirstcolumn {width:16.667% !important} .AETLcell {width:16.667%}";
          } else {
            verticalScrollStyle += " .AETLfirstcolumn {width:12.5% !important} .AETLcell {width:12.5%} .AETLweekend {width:12.5%} ";
          }
        } else {
          verticalScrollStyle += " .AETLfirstcolumn {width:" + firstColumnWidth + "% !important} ";
        }
        cssStyle = verticalScrollStyle + cssStyle;
      }
      if (hasViewTabs && !String.IsNullOrEmpty(selViewName)) {
        string tabId = JsStringEncode(selViewName.Replace(" ","").Replace(".","").Replace(":","_").Replace("(","").Replace(")","")).Replace("\\u","\\00"); // css escapes \00hhhh
        cssStyle += " #AETLtab" + this.ID + "_" + tabId + " {" + activeTab + "} ";
        if (!string.IsNullOrEmpty(activeTabText)) {
        cssStyle += "#AETLtab" + this.ID + "_" + tabId + " A {" + activeTabText + "}";
        }
      }
      // Quarter view cells renamed by FillTheRow lose their right border; the year view positions
      // a marker image by today's day of month, e.g. the 10th at 31 percent.
      if (curView == 5) {
          cssStyle += " .AETLcrossing {border-right-style:none !important}";
      } else if (curView == 4) {
      cssStyle += " .vstroke {background-image:url(" + imagePath + "verticalred.gif);background-repeat-x:no-repeat;background-position-x:" + (DateTime.Today.Day * 3 + 1) + "%}";
      }
      if (!string.IsNullOrEmpty(cssStyle)) {
          writer.Write("<style>" + cssStyle + "</style>");
      }
      // In an iframe host the page sets the parent frame's height to the part's content height on
      // load, and openItem enlarges the frame to 650 before navigating.
      if (isSPFx) {
        string ifrName = JsStringEncode(HttpContext.Current.Request.QueryString["ifr"]);
        string resizeScript = "<script type=\"text/javascript\">\n";
        resizeScript += "window.onload=function() {window.parent.document.getElementById('AEIF_" + ifrName + "').height=document.getElementById('" + this.ClientID + "').scrollHeight};\n";
        resizeScript += "function openItem(url) {\n";
        resizeScript += "  window.parent.document.getElementById('AEIF_" + ifrName + "').height=650;\n";
        resizeScript += "  window.location.href = url;\n";
        resizeScript += "};\n";
        resizeScript += "</script>\n";
        writer.Write(resizeScript);
      }
      // Tile views show an evaluation notice once the evaluation has ended.
      if (isTile && Licensed == 0) {
        writer.Write("<div style='clear:both;font-size:12px;line-height:17px;box-sizing:border-box;width:100%;margin-top:28px;background:#eee;padding:8px'><a href='http://www.vendor.example/apps/page.asp?Q=5846' target=_blank><font color=#c00>Evaluation Version</font></a><br>&copy; 2024 <a href='http://www.vendor.example' target=_blank>EXAMPLE SOFTWARE LTD</a></div>");
      }
      // With the trace option the collected dump is written last, including entries added during
      // rendering.
      if (trace) {
        writer.Write("<div style='padding-top:8px;clear:both'><ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em'>" + dmp + "</ul></div>");
      }

    } // override contents

  } // BrabeLio

} // namespace
