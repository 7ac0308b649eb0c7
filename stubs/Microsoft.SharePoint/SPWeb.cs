// Stand-in for SharePoint's SPWeb, SPListCollection and SPUser: a <Web> element of App_Data/site.xml
// with its lists and its <User> (the current user).
using System;
using System.Xml.Linq;

namespace Microsoft.SharePoint {
  public class SPWeb : IDisposable {
    private XElement web;

    public SPWeb(XElement web, SPSite site) {
      this.web = web;
      Site = site;
      Lists = new SPListCollection(this, web);
      XElement user = web.Element("User");
      if (user != null) {
        CurrentUser = new SPUser((int) user.Attribute("ID"));
      }
    }

    public SPSite Site {get; private set;}
    public SPListCollection Lists {get; private set;}
    public SPUser CurrentUser {get; private set;}

    public string Url {
      get {return (string) web.Attribute("Url") ?? "";}
    }

    /// <summary>
    /// Empty here, while SharePoint's SPWeb.Dispose releases the web's resources.
    /// </summary>
    public void Dispose() {
    }
  }

  public class SPListCollection {
    private SPWeb web;
    private XElement lists;

    public SPListCollection(SPWeb web, XElement lists) {
      this.web = web;
      this.lists = lists;
    }

    public SPList this[string title] {
      get {
        foreach (XElement list in lists.Elements("List")) {
          if ((string) list.Attribute("Title") == title) {
            return new SPList(list, web);
          }
        }
        throw new ArgumentException("List '" + title + "' does not exist at site with URL '" + web.Url + "'.");
      }
    }
  }

  public class SPUser {
    public SPUser(int id) {
      ID = id;
    }

    public int ID {get; private set;}
  }
}
