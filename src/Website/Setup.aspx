<%@ Page Title="Energy monitor setup" Language="C#" MasterPageFile="~/Master.master" AutoEventWireup="true" Inherits="Website.Setup" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <asp:Panel ID="pnlConfig" runat="server">
        <p>
            <asp:Label ID="Label2" runat="server" AssociatedControlID="txtKey" Text="Product key" />
            <asp:TextBox ID="txtKey" runat="server" />
            <asp:RequiredFieldValidator ID="rfvProductKey" runat="server" ControlToValidate="txtKey" EnableClientScript="false" ErrorMessage="Please enter the product key." />
            <asp:Label ID="lblProductKeyError" runat="server" Visible="false" Text="The product key is not valid." />
        </p>
        <p>
            <asp:Label ID="Label1" runat="server" AssociatedControlID="txtDBPath" Text="Database path" />
            <asp:TextBox ID="txtDBPath" runat="server" />
            <asp:RequiredFieldValidator ID="RequiredFieldValidator2" runat="server" ControlToValidate="txtDBPath" EnableClientScript="false" ErrorMessage="Please enter the database path." />
            <asp:Label ID="lblDBError" runat="server" Visible="false" />
        </p>
        <asp:Button ID="Button1" runat="server" Text="Save" OnClick="Button1_Click" />
    </asp:Panel>
    <asp:Panel ID="pnlError" runat="server">
        <p>The site can only be set up from the machine it runs on.</p>
    </asp:Panel>
</asp:Content>
