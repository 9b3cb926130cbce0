/*
 * Exposes the current options of type T and persists edits to one section of a JSON settings file.
 * Update reads the whole file and deserializes the section, falling back to the current value or a
 * new T if it is absent. It then applies the caller's changes, replaces only that section, and
 * rewrites the file indented, so other sections stay as read. The file path depends on the
 * environment: the working directory in Development, otherwise the program data folder, otherwise
 * the content root.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RENLAREL.Exceptions;
using RENLAREL.Services;
using Serilog;

namespace RENLAREL.Extensions.WritableOptions;

#pragma warning disable CS1591
public class WritableOptions<T> : IWritableOptions<T>
    where T : class, new()
{
    private readonly IProgramDataService _programDataService;
    private readonly IWebHostEnvironment _environment;
    private readonly IOptionsMonitor<T> _options;
    private readonly string _section;
    private readonly string _file;
    private readonly string OptionsFileDefaultName = "appsettings.json";
    public WritableOptions(IProgramDataService programDataService, IWebHostEnvironment environment, IOptionsMonitor<T> options, string section, string file)
    {
        _programDataService = programDataService;
        _environment = environment;
        _options = options;
        _section = section;
        _file = file;
    }

    public T Value => _options.CurrentValue;
    public T Get(string name) { return _options.Get(name); }

    public void Update(Action<T> applyChanges)
    {
        try
        {
            // If the configured file does not exist, the default appsettings.json name is resolved
            // instead, through the same path rules.
            var fileProvider = GetPhysicalPathOfOptionsFile(_file);
            if (!File.Exists(fileProvider))
            {
                fileProvider = GetPhysicalPathOfOptionsFile(OptionsFileDefaultName);
            }
            var jObject = JsonConvert.DeserializeObject<JObject>(File.ReadAllText(fileProvider));
            var sectionObject = jObject.TryGetValue(_section, out JToken section) ?
            JsonConvert.DeserializeObject<T>(section.ToString()) : (Value ?? new T());

            applyChanges(sectionObject);

            // Round-tripping through JSON turns the edited object into a JObject, so it replaces
            // the section in place.
            jObject[_section] = JObject.Parse(JsonConvert.SerializeObject(sectionObject));
            File.WriteAllText(fileProvider, JsonConvert.SerializeObject(jObject, Formatting.Indented));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error when saving the app configuration: ");
            // Any failure while reading, applying changes or writing is logged and rethrown
            // wrapped in a RenlarelException.
            throw new RenlarelException("Error when saving the app configuration: ", ex);
        }
    }

    private string GetPhysicalPathOfOptionsFile(string fileName)
    {
        // Bei Development-Mode liegen alle Dateien im Projektverzeichnis
        if (Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") == Microsoft.Extensions.Hosting.Environments.Development)
        {
            return Path.Combine(Directory.GetCurrentDirectory(), fileName);
        }

        // Production-Mode (ProgramData-Folder).
        var programDataPath = _programDataService.GetProgramDataPath();
        if (programDataPath != null)
        {
            return Path.Combine(programDataPath, fileName);
        }

        // Fallback auf Inhalts-Root (normalerweise Service-Kontext)
        return _environment.ContentRootFileProvider.GetFileInfo(fileName).PhysicalPath;
    }
}
