<%@ WebService Language="C#" Class="Website.MonitorDataService.MonitorDataReteiever" %>
