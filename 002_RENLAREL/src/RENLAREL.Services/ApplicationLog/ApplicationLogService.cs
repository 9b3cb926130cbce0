/*
 * Lists and reads the application's text log files in a Logs folder. In development that folder
 * sits under the current directory; otherwise it sits under the program data path. Names are
 * filtered by a pattern, sorted newest first and returned without their extension. Content is read
 * back by such a name and then passed through connection-string password masking. A missing folder
 * or file gives an empty result rather than an error.
 */
using FluentValidation.Results;
using Microsoft.AspNetCore.Hosting;
using Newtonsoft.Json;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Hosting;
using RENLAREL.Extensions;

namespace RENLAREL.Services.ApplicationLog;

public class ApplicationLogService : IApplicationLogService
{
    private readonly IWebHostEnvironment _hostingEnvironment;
    private readonly IProgramDataService _programDataService;

    public ApplicationLogService(IWebHostEnvironment hostingEnvironment, IProgramDataService programDataService)
    {
        _hostingEnvironment = hostingEnvironment;
        _programDataService = programDataService;
    }

    public async Task<string[]> GetApplicationLogFileNames()
    {
        string applicationLogsPath = GetApplicationLogsPath();
        string[] fileNames = [];
        try
        {
            DirectoryInfo applicationLogsDirectory = new DirectoryInfo(applicationLogsPath);
            // A matching name is "Logs_" plus eight digits, optionally followed by "_" and three
            // digits, as in Logs_12345678_001.txt, which is returned as Logs_12345678_001.
            fileNames = applicationLogsDirectory
                .GetFiles("*.txt")
                .Where(f => Regex.IsMatch(f.Name, @"Logs_\d{8}(_\d{3})?\.txt"))
                .OrderByDescending(f => f.CreationTime)
                .Select(f => Path.GetFileNameWithoutExtension(f.Name))
                .ToArray();
        }
        catch (IOException exception) when (exception is DirectoryNotFoundException or FileNotFoundException)
        {
            fileNames = [];
        }

        // The work above is synchronous; Task.FromResult only fits it to the async signature.
        return await Task.FromResult(fileNames);
    }

    public async Task<string> GetApplicationLogFileContent(string logFileName)
    {
        string logFileContent = string.Empty;
        var applicationLogsPath = Path.GetFullPath(GetApplicationLogsPath());
        var logFilePath = Path.GetFullPath(Path.Combine(applicationLogsPath, logFileName + ".txt"));
        // A name such as "../other" or a rooted path resolves outside the logs folder. Such a name
        // fails this prefix test, and the method returns an empty string. The separator is
        // appended so that a sibling folder like "Logs2" does not pass as "Logs".
        if (!logFilePath.StartsWith(Path.TrimEndingDirectorySeparator(applicationLogsPath) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            return logFileContent;
        }

        try
        {
            // FileShare.ReadWrite allows reading a log file that the logger still holds open for
            // writing.
            await using var fileStream = new FileStream(logFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(fileStream);
            logFileContent = await reader.ReadToEndAsync();
        }
        catch (IOException exception) when (exception is DirectoryNotFoundException or FileNotFoundException)
        {
            logFileContent = string.Empty;
        }

        return logFileContent.ObfuscateConnectionStringPassword();
    }

    private string GetApplicationLogsPath()
    {
        var start = _hostingEnvironment.IsDevelopment()
            ? Environment.CurrentDirectory
            : _programDataService.GetProgramDataPath();
        var data = Path.Combine(start, "Logs");
        return data;
    }
}
