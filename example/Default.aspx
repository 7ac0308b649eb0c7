<%@ Page Language="C#" %>
<%@ Register Assembly="DradeTia" Namespace="DradeTia" TagPrefix="dt" %>
<%@ Register Namespace="Example" TagPrefix="ex" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>DradeTia timeline</title></head>
<body>
<form runat="server">
<ex:Zone runat="server" ID="zone">
<dt:BrabeLio runat="server" ID="tl1" Title="Timeline" ListName="Calendar" GroupBy="Location"
  Category="Category" CategoryColors="Meeting=#4080F0;Training=#40A040;Holiday=#E05050"
  ViewName="All Events;Meetings" AddNewItem="true" PrintButton="true" DefaultView="Month" PropertyFilter="Location={0}" />
<dt:BrabeLio runat="server" ID="tl2" Title="Timeline by category" ListName="Calendar" GroupBy="Category"
  Category="Category" CategoryColors="Meeting=#4080F0;Training=#40A040;Holiday=#E05050" PropertyFilter="Category={1}" />
</ex:Zone>
</form>
</body>
</html>
