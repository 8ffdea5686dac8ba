<%@ WebService Language="C#" Class="Website.MonitorDataService.MonitorDataRetriever" %>
