<%@ Page Language="C#" %>
<%@ Register Assembly="DradeTia" Namespace="DradeTia" TagPrefix="dt" %>
<%@ Register Namespace="Example" TagPrefix="ex" %>
<script runat="server">
  // the tests' host page: each query parameter named like a property of the part sets that setting
  void Page_Init(object sender, EventArgs e) {
    foreach (string key in Request.QueryString.AllKeys) {
      System.ComponentModel.PropertyDescriptor p = System.ComponentModel.TypeDescriptor.GetProperties(tl1).Find(key ?? "", false);
      if (p != null) {
        p.SetValue(tl1, p.Converter.ConvertFromInvariantString(Request.QueryString[key]));
      }
    }
  }
</script>
<html>
<head runat="server"><title>test</title></head>
<body><form runat="server">
<ex:Zone runat="server" ID="zone"><dt:BrabeLio runat="server" ID="tl1" Title="Timeline" ListName="Calendar" /></ex:Zone>
</form></body>
</html>
