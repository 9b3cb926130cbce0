// Stand-in for DevExpress Reporting (not served): the report, the report storage base class, the designer and
// query-builder controllers and their controller services (registered by AddDevExpressControls). The designer's service
// hands its storage requests (list, open, save, save as new) to the app's ReportStorageWebExtension; everything else
// answers 501: this stand-in renders no report and builds no query.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Linq;
using DevExpress.AspNetCore.Reporting;
using DevExpress.AspNetCore.Reporting.QueryBuilder.Native.Services;
using DevExpress.AspNetCore.Reporting.ReportDesigner.Native.Services;
using DevExpress.XtraReports.Native;
using DevExpress.XtraReports.UI;
using DevExpress.XtraReports.Web.Extensions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace DevExpress.XtraReports.UI
{
    public class XtraReport
    {
        /// <summary>
        /// The layout the report was loaded from (as the designer sent it); none for a new report.
        /// </summary>
        internal byte[] Layout { get; set; }

        /// <summary>
        /// Writes the report's layout as XML: the layout it was loaded from, else an empty report's.
        /// </summary>
        public void SaveLayoutToXml(Stream stream)
        {
            ArgumentNullException.ThrowIfNull(stream);
            if (this.Layout != null)
            {
                stream.Write(this.Layout);
                return;
            }

            ReportLayout.ToXml(this).Save(stream);
        }
    }
}

namespace DevExpress.XtraReports.Native
{
    internal static class ReportLayout
    {
        public static XDocument ToXml(XtraReport report) =>
            new XDocument(new XElement("XtraReportsLayoutSerializer", new XAttribute("ControlType", report.GetType().FullName)));
    }
}

namespace DevExpress.XtraReports.Web.Extensions
{
    /// <summary>
    /// Where report layouts are kept, by URL.
    /// </summary>
    public abstract class ReportStorageWebExtension
    {
        public abstract bool CanSetData(string url);

        public abstract bool IsValidUrl(string url);

        public abstract byte[] GetData(string url);

        public abstract Dictionary<string, string> GetUrls();

        public abstract void SetData(XtraReport report, string url);

        public abstract string SetNewData(XtraReport report, string defaultUrl);
    }
}

namespace DevExpress.AspNetCore.Reporting.QueryBuilder.Native.Services
{
    public interface IQueryBuilderMvcControllerService
    {
        Task<IActionResult> Invoke();
    }

    internal sealed class QueryBuilderMvcControllerService : IQueryBuilderMvcControllerService
    {
        public Task<IActionResult> Invoke() => NotRendered.Result("query builder");
    }
}

namespace DevExpress.AspNetCore.Reporting.ReportDesigner.Native.Services
{
    public interface IReportDesignerMvcControllerService
    {
        Task<IActionResult> Invoke();
    }

    /// <summary>
    /// Answers the designer's storage requests, named by the query's <c>action</c> (<c>list</c>, <c>open</c>, <c>save</c>,
    /// <c>saveNew</c>) with the report's <c>url</c>, the layout being the request body, through the request's
    /// <see cref="ReportStorageWebExtension"/>; other requests (preview, rendering) answer 501.
    /// </summary>
    internal sealed class ReportDesignerMvcControllerService : IReportDesignerMvcControllerService
    {
        private readonly IHttpContextAccessor httpContextAccessor;

        public ReportDesignerMvcControllerService(IHttpContextAccessor httpContextAccessor)
        {
            this.httpContextAccessor = httpContextAccessor;
        }

        public async Task<IActionResult> Invoke()
        {
            var request = this.httpContextAccessor.HttpContext.Request;
            var storage = request.HttpContext.RequestServices.GetRequiredService<ReportStorageWebExtension>();
            string url = request.Query["url"];
            switch ((string)request.Query["action"])
            {
                case "list":
                    return new OkObjectResult(storage.GetUrls());
                case "open":
                    return new FileContentResult(storage.GetData(url) ?? Array.Empty<byte>(), "application/xml");
                case "save":
                    if (!storage.IsValidUrl(url) || !storage.CanSetData(url))
                    {
                        return new BadRequestObjectResult($"The report '{url}' cannot be saved.");
                    }

                    storage.SetData(await ReadReport(request), url);
                    return new OkResult();
                case "saveNew":
                    return new OkObjectResult(storage.SetNewData(await ReadReport(request), url));
                default:
                    return await NotRendered.Result("report designer's preview");
            }
        }

        private static async Task<XtraReport> ReadReport(HttpRequest request)
        {
            using var layout = new MemoryStream();
            await request.Body.CopyToAsync(layout);
            return new XtraReport { Layout = layout.ToArray() };
        }
    }
}

namespace DevExpress.AspNetCore.Reporting
{
    internal static class NotRendered
    {
        public static Task<IActionResult> Result(string what) => Task.FromResult<IActionResult>(
            new ObjectResult($"The {what} is not available: the DevExpress stand-in renders nothing.") { StatusCode = StatusCodes.Status501NotImplemented });
    }
}

namespace DevExpress.AspNetCore
{
    public static class DevExpressServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the services the report designer and query builder controllers are created with.
        /// </summary>
        public static IServiceCollection AddDevExpressControls(this IServiceCollection services)
        {
            services.AddHttpContextAccessor();
            services.AddSingleton<IReportDesignerMvcControllerService, ReportDesignerMvcControllerService>();
            services.AddSingleton<IQueryBuilderMvcControllerService, QueryBuilderMvcControllerService>();
            return services;
        }
    }
}

namespace DevExpress.AspNetCore.Reporting.QueryBuilder
{
    public abstract class QueryBuilderController : Controller
    {
        protected QueryBuilderController(IQueryBuilderMvcControllerService controllerService)
        {
            this.ControllerService = controllerService;
        }

        protected IQueryBuilderMvcControllerService ControllerService { get; }

        public virtual Task<IActionResult> Invoke() => this.ControllerService.Invoke();
    }
}

namespace DevExpress.AspNetCore.Reporting.ReportDesigner
{
    public abstract class ReportDesignerController : Controller
    {
        protected ReportDesignerController(IReportDesignerMvcControllerService controllerService)
        {
            this.ControllerService = controllerService;
        }

        protected IReportDesignerMvcControllerService ControllerService { get; }

        public virtual Task<IActionResult> Invoke() => this.ControllerService.Invoke();
    }
}
