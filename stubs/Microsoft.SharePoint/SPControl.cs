// Stand-in for SharePoint's SPControl (Microsoft.SharePoint.WebControls): the current web, read from
// ~/App_Data/site.xml of the running application.
using System.Web;
using System.Xml.Linq;

namespace Microsoft.SharePoint.WebControls {
  public class SPControl {
    public static SPWeb GetContextWeb(HttpContext context) {
      XElement site = XDocument.Load(context.Server.MapPath("~/App_Data/site.xml")).Root;
      return new SPSite(site).OpenWeb("");
    }
  }
}
