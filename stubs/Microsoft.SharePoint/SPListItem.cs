// Stand-in for SharePoint's SPListItem and SPListItemCollection: an <Item> element of App_Data/site.xml,
// each attribute a field.
using System.Collections;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Microsoft.SharePoint {
  public class SPListItem {
    private XElement item;

    public SPListItem(XElement item) {
      this.item = item;
    }

    public int ID {
      get {return (int) item.Attribute("ID");}
    }

    public object this[string field] {
      // Every field comes back as a string here; SharePoint returns typed values such as DateTime.
      get {return (string) item.Attribute(field);}
    }
  }

  public class SPListItemCollection : IEnumerable {
    private List<SPListItem> items;

    public SPListItemCollection(List<SPListItem> items) {
      this.items = items;
    }

    public int Count {
      get {return items.Count;}
    }

    public IEnumerator GetEnumerator() {
      return items.GetEnumerator();
    }
  }
}
