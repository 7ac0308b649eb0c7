// Stand-in for SharePoint's SPSite: the <Site> element of App_Data/site.xml, its webs by name.
using System;
using System.Xml.Linq;

namespace Microsoft.SharePoint {
  public class SPSite : IDisposable {
    private XElement site;

    public SPSite(XElement site) {
      this.site = site;
    }

    public SPWeb OpenWeb(string name) {
      foreach (XElement web in site.Elements("Web")) {
        if ((string) web.Attribute("Name") == name) {
          return new SPWeb(web, this);
        }
      }
      throw new ArgumentException("Web '" + name + "' does not exist.");
    }

    public void Dispose() {
    }
  }
}
