<%@ Page Title="Energy monitor" Language="C#" MasterPageFile="~/Master.master" AutoEventWireup="true" Inherits="Website.Error" %>
<asp:Content ID="Content1" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <p>The site is not set up: the database cannot be found or the product key is not valid.</p>
</asp:Content>
