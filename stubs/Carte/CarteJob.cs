// Stand-in Pentaho Carte server: a job as registered (its XML and parameters) and its state once started.
using System.Text;
using System.Xml.Linq;

namespace CarteStandIn;

public sealed class CarteJob(string id, string name, XElement job, IReadOnlyDictionary<string, string> parameters)
{
    private DateTime? started;
    private TimeSpan runTime;

    public string Id { get; } = id;
    public string Name { get; } = name;

    public void Start(TimeSpan time)
    {
        this.runTime = time;
        this.started = DateTime.UtcNow;
    }

    /// <summary>
    /// "Waiting" until started, "Running" for the run time, then "Finished" or "Finished (with errors)", with the log so far.
    /// </summary>
    public (string Status, string Log) State()
    {
        if (this.started == null)
            return ("Waiting", "");

        var log = new StringBuilder();
        log.AppendLine($"{this.Name} - Start of job execution");
        foreach (var parameter in parameters)
            log.AppendLine($"{this.Name} - Parameter {parameter.Key} = {parameter.Value}");
        if (DateTime.UtcNow - this.started < this.runTime)
            return ("Running", log.ToString());

        var errors = this.Walk(job, log, 0);
        log.AppendLine($"{this.Name} - Job execution finished" + (errors > 0 ? $" with {errors} error(s)" : ""));
        return (errors > 0 ? "Finished (with errors)" : "Finished", log.ToString());
    }

    /// <summary>
    /// Logs each entry of a job; an entry naming a job file (parameters put in) goes on into that file's entries. Returns the errors.
    /// </summary>
    private int Walk(XElement current, StringBuilder log, int depth)
    {
        var errors = 0;
        var jobName = (string)current.Element("name");
        foreach (var entry in current.Element("entries")?.Elements("entry") ?? [])
        {
            log.AppendLine($"{jobName} - Starting entry [{(string)entry.Element("name")}]");
            var file = (string)entry.Element("filename");
            if (string.IsNullOrEmpty(file) || depth > 5)
                continue;
            foreach (var parameter in parameters)
                file = file.Replace("${" + parameter.Key + "}", parameter.Value);
            try
            {
                errors += this.Walk(XDocument.Load(file).Root, log, depth + 1);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Xml.XmlException)
            {
                log.AppendLine($"{jobName} - ERROR: Unable to load the job from file [{file}]: {e.Message}");
                errors++;
            }
        }
        return errors;
    }
}
