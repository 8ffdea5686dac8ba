<%@ Page Title="Energy monitor channels" Language="C#" MasterPageFile="~/Master.master" AutoEventWireup="true" Inherits="Website.EnabledChannels" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <p>Channels shown (uncheck a channel to hide it):</p>
    <asp:CheckBoxList ID="chkListDisabledChannels" runat="server" />
    <asp:Button ID="Button1" runat="server" Text="Save" OnClick="Button1_Click" />
</asp:Content>
