using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System;
using System.Web;
using System.Data.SqlClient;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Security.Cryptography;

namespace DradeTia
{
    public class MyEditor : System.Web.UI.WebControls.WebParts.EditorPart
    {
        protected override void RenderContents(HtmlTextWriter writer)
        {
            // The vendor name, homepage link and product name are fixed markup, so only the
            // version and license lines below depend on BrabeLio.
            writer.Write("Timeline Web Part<br>&copy; 2024 <a href='http://www.vendor.example/sharepoint' title='Vendor Sharepoint Homepage'>EXAMPLE VENDOR</a>");
            writer.Write("<br><span style='color:gray'>Version " + BrabeLio.productversion + "</span>");
            writer.Write("&nbsp;<a href='http://www.vendor.example/apps/page.asp?Q=5846' target=_blank>(Details..)</a>");

            // An empty license string hides the license line entirely; BrabeLio.licenseInfo is
            // written without encoding.
            if (BrabeLio.licenseInfo != "")
            {
                writer.Write("<br/>&nbsp;<font color=green>"+BrabeLio.licenseInfo+"</font>");
            }

        }
      
       
        public override void SyncChanges()
        {
          
        }

        /// <summary>
        /// Returning true reports success because this part has no settings to apply.
        /// </summary>
        public override bool ApplyChanges()
        {
            return true;
        }
    }

   
}
