// Stand-in Pentaho Carte server: the calls the web app's PentahoJob step makes (registerJob, startJob, jobStatus) on 127.0.0.1.
// It runs no ETL engine: it records each job it is sent, and a started job "runs" for --run-seconds, walking the job's entries;
// a job entry whose file (after ${PARAMETER} substitution) cannot be read ends the job "Finished (with errors)".
// Usage: Carte [--port 8081] [--run-seconds 2] [--user CARTE_USER] [--password CARTE_PASSWORD]
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace CarteStandIn;

public static class Program
{
    private static readonly ConcurrentDictionary<string, CarteJob> Jobs = new();

    public static void Main(string[] args)
    {
        var port = 8081;
        var runTime = TimeSpan.FromSeconds(2);
        var user = "CARTE_USER";
        var password = "CARTE_PASSWORD";
        for (var i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--port": port = int.Parse(args[i + 1]); break;
                case "--run-seconds": runTime = TimeSpan.FromSeconds(double.Parse(args[i + 1], System.Globalization.CultureInfo.InvariantCulture)); break;
                case "--user": user = args[i + 1]; break;
                case "--password": password = args[i + 1]; break;
            }
        }

        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseKestrel(options => options.Listen(IPAddress.Loopback, port));
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var credentials = "Basic " + Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(user + ":" + password));

        // Carte answers 401 to a request without its user and password.
        app.Use(async (context, next) =>
        {
            if (context.Request.Headers.Authorization != credentials)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                context.Response.Headers.WWWAuthenticate = "Basic realm=\"Kettle\"";
                return;
            }
            await next();
        });

        app.MapPost("/kettle/registerJob/", async (HttpRequest request) =>
        {
            XDocument configuration;
            try
            {
                configuration = XDocument.Parse(await new StreamReader(request.Body).ReadToEndAsync());
            }
            catch (System.Xml.XmlException e)
            {
                return WebResult("ERROR", "Unable to read the job configuration: " + e.Message, null, StatusCodes.Status400BadRequest);
            }
            var job = configuration.Root?.Element("job");
            if (configuration.Root?.Name != "job_configuration" || job == null)
                return WebResult("ERROR", "The request holds no job_configuration with a job.", null, StatusCodes.Status400BadRequest);

            var parameters = configuration.Root.Element("job_execution_configuration")?.Element("parameters")?.Elements("parameter")
                .ToDictionary(p => (string)p.Element("name") ?? "", p => (string)p.Element("value") ?? "") ?? new Dictionary<string, string>();
            var carteJob = new CarteJob(Guid.NewGuid().ToString(), (string)job.Element("name") ?? "", job, parameters);
            Jobs[carteJob.Id] = carteJob;
            return WebResult("OK", $"Job '{carteJob.Name}' was added to the list with id {carteJob.Id}", carteJob.Id);
        });

        app.MapPost("/kettle/startJob/", (string id) =>
        {
            if (id == null || !Jobs.TryGetValue(id, out var job))
                return WebResult("ERROR", $"The job with id {id} could not be found", id, StatusCodes.Status404NotFound);
            job.Start(runTime);
            return WebResult("OK", $"Job [{job.Name}] was started.", id);
        });

        app.MapGet("/kettle/jobStatus/", (string id) =>
        {
            if (id == null || !Jobs.TryGetValue(id, out var job))
                return WebResult("ERROR", $"The job with id {id} could not be found", id, StatusCodes.Status404NotFound);
            var (status, log) = job.State();
            var xml = new XElement("jobstatus",
                new XElement("jobname", job.Name),
                new XElement("id", job.Id),
                new XElement("status_desc", status),
                new XElement("error_desc", ""),
                new XElement("logging_string", new XCData(GzipBase64(log))),
                new XElement("first_log_line_nr", 0),
                new XElement("last_log_line_nr", log.Split('\n').Length));
            return Results.Text(xml.ToString(), "text/xml", Encoding.UTF8);
        });

        app.Run();
    }

    private static IResult WebResult(string result, string message, string id, int statusCode = StatusCodes.Status200OK)
    {
        var xml = new XElement("webresult", new XElement("result", result), new XElement("message", message), new XElement("id", id ?? ""));
        return Results.Text(xml.ToString(), "text/xml", Encoding.UTF8, statusCode);
    }

    /// <summary>Carte's logging_string: the log text gzipped, then base64.</summary>
    private static string GzipBase64(string text)
    {
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(output, CompressionLevel.Fastest))
            gzip.Write(Encoding.UTF8.GetBytes(text));
        return Convert.ToBase64String(output.ToArray());
    }
}
