<%@ Page Title="Energy monitor" Language="C#" MasterPageFile="~/Master.master" AutoEventWireup="true" Inherits="Website.Default" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <p>The energy monitor is set up. Its data is served by <a href="MonitorDataService/MonitorDataService.asmx">MonitorDataService.asmx</a>.</p>
</asp:Content>
