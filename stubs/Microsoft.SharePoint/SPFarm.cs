// Stand-in for SharePoint's SPFarm (Microsoft.SharePoint.Administration): the farm's build version only.
using System;

namespace Microsoft.SharePoint.Administration {
  public class SPFarm {
    public static readonly SPFarm Local = new SPFarm();

    public Version BuildVersion {
      get {return new Version(16, 0, 0, 0);}
    }
  }
}
