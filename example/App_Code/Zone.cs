// Stand-in for the SharePoint host's part on the example page (WebPartManager, WebPartZone, EditorZone and
// the connected web parts), which Mono does not have. It renders each web part inside its zone, shows the
// editor parts with ?edit=1, wires ?field=X and ?filter1=A;B .. ?filter9= as connection providers, and
// keeps each part's InstallDate in App_Data/InstallDates.txt (the host's personalization store).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using DradeTia;
using Microsoft.SharePoint.WebPartPages;

namespace Example {
  public class Zone : Control {
    private const string InstallDates = "~/App_Data/InstallDates.txt"; // one line a part: its key, a tab and its InstallDate
    private List<EditorPart> editors = new List<EditorPart>();

    protected override void OnLoad(EventArgs e) {
      base.OnLoad(e);
      foreach (Control c in Controls) {
        BrabeLio part = c as BrabeLio;
        if (part == null) {
          continue;
        }
        string installDate = StoredInstallDate(part);
        if (installDate != null) {
          part.InstallDate = DateTime.Parse(installDate, CultureInfo.InvariantCulture);
        }
        string field = Page.Request.QueryString["field"];
        if (field != null) {
          part.SetConnectionInterface(new FieldProvider(field));
        }
        for (int n = 1; n <= 9; n++) {
          string values = Page.Request.QueryString["filter" + n];
          if (values != null) {
            part.SetConsumerFilterConnection(new FilterProvider("Filter Value {" + n + "}", values));
          }
        }
        if (Page.Request.QueryString["edit"] == "1") {
          foreach (EditorPart editor in part.CreateEditorParts()) {
            editors.Add(editor);
          }
        }
      }
      Page.ClientScript.GetPostBackEventReference(this, "");
    }

    private string InstallDateKey(BrabeLio part) {
      return Page.Request.Path + "|" + part.ID + "|InstallDate";
    }

    private string StoredInstallDate(BrabeLio part) {
      string file = Page.Server.MapPath(InstallDates);
      if (File.Exists(file)) {
        foreach (string line in File.ReadAllLines(file)) {
          if (line.StartsWith(InstallDateKey(part) + "\t")) {
            return line.Substring(line.IndexOf('\t') + 1);
          }
        }
      }
      return null;
    }

    protected override void Render(HtmlTextWriter writer) {
      MethodInfo renderContents = typeof(WebControl).GetMethod("RenderContents", BindingFlags.Instance | BindingFlags.NonPublic);
      List<Control> parts = new List<Control>();
      foreach (Control c in Controls) {
        parts.Add(c);
      }
      parts.AddRange(editors); // EditorPart cannot run its own PreRender outside an EditorZone: it is only rendered
      foreach (Control c in parts) {
        Part part = c as Part;
        if (part == null) {
          c.RenderControl(writer);
          continue;
        }
        BrabeLio timeline = part as BrabeLio;
        if (timeline != null && timeline.InstallDate != DateTime.MinValue && StoredInstallDate(timeline) == null) {
          File.AppendAllText(Page.Server.MapPath(InstallDates), InstallDateKey(timeline) + "\t" + timeline.InstallDate.ToString("s") + "\n");
        }
        writer.Write("<div id=\"" + part.ClientID + "\" class=\"" + part.CssClass + "\">");
        renderContents.Invoke(part, new object[] {writer});
        writer.Write("</div>");
      }
    }
  }

  // the provider end of a Field connection: sends one value
  public class FieldProvider : IWebPartField {
    private string value;

    public FieldProvider(string value) {
      this.value = value;
    }

    public PropertyDescriptor Schema {
      get {return null;}
    }

    public void GetFieldValue(FieldCallback callback) {
      callback(value);
    }
  }

  // the provider end of a Filter Values connection: sends the values separated by ';', none for all
  public class FilterProvider : IFilterValues {
    private string name;
    private string values;

    public FilterProvider(string name, string values) {
      this.name = name;
      this.values = values;
    }

    public string ParameterName {
      get {return name;}
    }

    public ReadOnlyCollection<string> ParameterValues {
      get {return values == "" ? null : new ReadOnlyCollection<string>(values.Split(';'));}
    }

    public void SetConsumerParameters(ReadOnlyCollection<ConsumerParameter> parameters) {
    }
  }
}
