<%@ WebHandler Language="C#" Class="Website.MonitorDataService.ChartImageHandler" %>
