using DevExpress.XtraReports.Web.Extensions;
using DevExpress.XtraReports.UI;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Http;
using RENLAREL.Models;

namespace RENLAREL.Services.Reports
{
	public class CustomReportStorageWebExtension : ReportStorageWebExtension
	{
		private readonly IHttpContextAccessor _httpContextAccessor;
		private readonly IReportService _reportService;

		private const string _emptyReportId = " ";

		public CustomReportStorageWebExtension(
			IHttpContextAccessor httpContextAccessor,
			IReportService reportService)
		{
			_httpContextAccessor = httpContextAccessor;
			_reportService = reportService;
		}

		public override bool CanSetData(string url)
		{
			// Determines whether it is possible to save a report to the storage specified by the URL parameter.
			return true;
		}

		public override bool IsValidUrl(string url)
		{
			// Determines whether the URL parameter is valid.
			return true;
		}

		public override byte[]? GetData(string url)
		{
			if (url == _emptyReportId)
			{
				// Default empty report definition (for the first time you open a non-existent (a new) report)
				return GetEmptyReportData();
			}

			var connectionCredentials = GetConnectionCredentials();
			var reports = _reportService.GetReports(connectionCredentials).Result;
			var report = reports.FirstOrDefault(x => x.ReportName == url);

			if (report == null)
			{
				// Default empty report definition (for the first time you open a non-existent (a new) report) 
				return GetEmptyReportData();
			}

			var result = _reportService.GetReportById(connectionCredentials, report.ReportID).Result;
			return result?.LayoutDefinition;
		}

		public override Dictionary<string, string> GetUrls()
		{
			var connectionCredentials = GetConnectionCredentials();
			var reports = _reportService.GetReports(connectionCredentials).Result;
			// Gets the URLs of the reports for the storage.
			return reports.Select(x => x.ReportName).ToDictionary(x => x, x => x);
		}

		public override void SetData(XtraReport report, string url)
		{
			// Stores a report to the storage under the specified URL.
			var connectionCredentials = GetConnectionCredentials();
			using (var memoryStream = new MemoryStream())
			{
				report.SaveLayoutToXml(memoryStream);
				var data = memoryStream.ToArray();

				var reports = _reportService.GetReports(connectionCredentials).Result;
				var reportModel = reports.FirstOrDefault(x => x.ReportName == url);

				var reportResult = reportModel == null
					? _reportService.CreateReport(connectionCredentials, url, data).Result
					: _reportService.UpdateReport(connectionCredentials, reportModel.ReportID, url, data).Result;
			}
		}

		public override string SetNewData(XtraReport report, string defaultUrl)
		{
			// Stores a report to the storage under a new URL.
			SetData(report, defaultUrl);
			return defaultUrl;
		}

		private ConnectionCredentials GetConnectionCredentials()
		{
			var connectionCredentials = new ConnectionCredentials
			{
				ServerName = _httpContextAccessor.HttpContext?.Request?.RouteValues["server"] as string ?? string.Empty,
				ClusterName = _httpContextAccessor.HttpContext?.Request?.RouteValues["cluster"] as string ?? string.Empty,
				Username = _httpContextAccessor.HttpContext?.User?.Identity?.Name,
			};

			return connectionCredentials;
		}

		private byte[] GetEmptyReportData()
		{
			using (var memoryStream = new MemoryStream())
			{
				var phoneNumberReport = new XtraReport();
				phoneNumberReport.SaveLayoutToXml(memoryStream);

				return memoryStream.ToArray();
			}
		}
	}
}
