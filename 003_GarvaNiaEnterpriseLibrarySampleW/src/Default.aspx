<%@ Page Language="C#" Async="true" Inherits="GarvaNia.EnterpriseLibrary.SampleWebApplication.Default" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Enterprise Library Sample</title>
</head>
<body>
    <form id="BodyForm" runat="server">
        <asp:Repeater ID="EntriesRepeater" runat="server" OnItemCommand="EntriesRepeater_ItemCommand">
            <HeaderTemplate>
                <table>
                    <tr><th>Name</th><th>Phone number</th><th></th></tr>
            </HeaderTemplate>
            <ItemTemplate>
                    <tr>
                        <td><%# Eval("Name") %></td>
                        <td><asp:TextBox ID="PhoneNumberTextBox" runat="server" MaxLength="50" Text='<%# Eval("PhoneNumber") %>' /></td>
                        <td><asp:Button ID="UpdateEntryButton" runat="server" Text="Update" CommandName="UpdateEntry" CommandArgument='<%# Eval("EntryId") %>' /></td>
                    </tr>
            </ItemTemplate>
            <FooterTemplate>
                    <tr>
                        <td><asp:TextBox ID="NameTextBox" runat="server" MaxLength="50" /></td>
                        <td><asp:TextBox ID="PhoneNumberTextBox" runat="server" MaxLength="50" /></td>
                        <td><asp:Button ID="AddEntryButton" runat="server" Text="Add" CommandName="AddEntry" /></td>
                    </tr>
                </table>
            </FooterTemplate>
        </asp:Repeater>
    </form>
</body>
</html>
