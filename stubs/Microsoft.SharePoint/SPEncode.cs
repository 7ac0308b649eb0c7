// Stand-in for SharePoint's SPEncode (Microsoft.SharePoint.Utilities): URL encoding only.
using System;

namespace Microsoft.SharePoint.Utilities {
  public class SPEncode {
    public static string UrlEncode(string s) {
      return Uri.EscapeDataString(s);
    }
  }
}
