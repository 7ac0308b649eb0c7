// Stand-in for SharePoint's SPList, SPView, SPViewCollection and SPQuery: a <List> element of
// App_Data/site.xml, its <View>s and a query that keeps the items matching each <Eq> of its <Where>.
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Microsoft.SharePoint {
  public class SPList {
    private XElement list;
    private SPWeb web;

    public SPList(XElement list, SPWeb web) {
      this.list = list;
      this.web = web;
      Views = new SPViewCollection(list);
    }

    public SPViewCollection Views {get; private set;}

    public string Title {
      get {return (string) list.Attribute("Title");}
    }

    public string DefaultDisplayFormUrl {
      get {return web.Url + "/Lists/" + Title + "/DispForm.aspx";}
    }

    public string DefaultNewFormUrl {
      get {return web.Url + "/Lists/" + Title + "/NewForm.aspx";}
    }

    public SPListItemCollection GetItems(SPQuery query) {
      List<XElement> conditions = new List<XElement>();
      if (!string.IsNullOrEmpty(query.Query)) {
        XElement where = XElement.Parse("<Query>" + query.Query + "</Query>").Element("Where");
        if (where != null) {
          // Only the Eq elements under Where are applied, all as if joined by And; Or, other
          // operators and OrderBy are ignored, unlike SharePoint's GetItems, which evaluates the
          // whole CAML query.
          conditions.AddRange(where.Descendants("Eq"));
        }
      }
      List<SPListItem> items = new List<SPListItem>();
      foreach (XElement item in list.Elements("Item")) {
        bool keep = true;
        foreach (XElement eq in conditions) {
          string field = (string) eq.Element("FieldRef").Attribute("Name");
          keep = keep && (string) item.Attribute(field) == (string) eq.Element("Value");
        }
        if (keep && (query.RowLimit == 0 || items.Count < query.RowLimit)) {
          items.Add(new SPListItem(item));
        }
      }
      return new SPListItemCollection(items);
    }
  }

  public class SPViewCollection {
    private XElement list;

    public SPViewCollection(XElement list) {
      this.list = list;
    }

    public SPView this[string title] {
      get {
        foreach (XElement view in list.Elements("View")) {
          if ((string) view.Attribute("Title") == title) {
            return new SPView(string.Concat(view.Element("Query").Nodes()));
          }
        }
        throw new ArgumentException("View '" + title + "' does not exist in list '" + (string) list.Attribute("Title") + "'.");
      }
    }
  }

  public class SPView {
    public SPView(string query) {
      Query = query;
    }

    public string Query {get; private set;}
  }

  public class SPQuery {
    public SPQuery() {
    }

    public SPQuery(SPView view) {
      Query = view.Query;
    }

    public string Query {get; set;}
    public uint RowLimit {get; set;}
  }
}
