/*
 * Collects paths of files waiting in per-company staging folders described by a JSON execution
 * parameter. Each entry of its "processes" array gives the staging folder in datatarget.folder, a
 * solution, a datasource key and a list of companies. Each company maps to a folder
 * solution_datasourcekey_company. A missing staging folder throws, while a missing company folder
 * is skipped.
 */
using Newtonsoft.Json.Linq;
using RENLAREL.Exceptions;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;

namespace RENLAREL.Services.Integration.BulkLoad;

public class FileFetcher : IFileFetcher
{
    private readonly IFileSystem _fileSystem;

    public FileFetcher(IFileSystem fileSystem)
    {
        _fileSystem = fileSystem;
    }

    /// <summary>
    /// Binds to the real file system, while the other constructor accepts any IFileSystem, so a
    /// substitute can be supplied.
    /// </summary>
    public FileFetcher() : this(new FileSystem())
    {
        
    }
    
    public List<string> GetFilePathList(string jsonExecutionParameter)
    {
        var filePathList = new List<string>();
        var jObject = JObject.Parse(jsonExecutionParameter);
        var jArray = (JArray) jObject["processes"];

        foreach (var token in jArray)
        {
            var companyKeyList = GetCompanyKeysFromJson((JObject) token);
            var solution = GetSolutionFromJson((JObject) token);
            var stagingDirectory = GetStagingDirectoryFromJson((JObject) token);
            
            if (!_fileSystem.Directory.Exists(stagingDirectory))
                throw new RenlarelException($"Staging directory not found: {stagingDirectory}");
            
            foreach (var companyKeyAndDatasource in companyKeyList)
            {
                // Example: solution "A" and key "ds1_10" give folder "A_ds1_10". GetFiles returns
                // only top-level files, not files in subfolders.
                var directory = Path.Combine(stagingDirectory, $"{solution}_{companyKeyAndDatasource}");
                if (_fileSystem.Directory.Exists(directory))
                    filePathList.AddRange(_fileSystem.Directory.GetFiles(directory));
            }
        }

        return filePathList;
    }
    
    private string GetStagingDirectoryFromJson(JObject processObject)
    {
        return (string)processObject["datatarget"]["folder"];
    }
    
    private List<string> GetCompanyKeysFromJson(JObject processObject)
    {
        var companyKeyList = new List<string>();
        var datasourcekey = (string)processObject["datasource"]["datasourcekey"];
        var companyList = (JArray) processObject["companies"];
        foreach (var token in companyList)
        {
            // A company entry without a "company" field still yields a key, with an empty suffix
            // such as "ds1_".
            var newCompanyKey = datasourcekey+"_"+token["company"]?.ToString();
            companyKeyList.Add(newCompanyKey);
        }
        return companyKeyList;
    }

    private string GetSolutionFromJson(JObject processObject)
    {
        return (string) processObject["solution"];
    }
}
