using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace RENLAREL.Core
{
    /// <summary>
    /// Finds culture-specific(I18n) resources in given assembly and redirects requests of keys, for current culture,
    /// to these resource files. Default resources have no culture information in the resource file name(eg: i18n.json)
    /// and these resources fill the place which current culture's resource files don't cover.
    /// Current culture's resource files deliver their text of corresponding keys whereas
    /// default one deliers its keys's text.
    /// Default resource file name format: Cultures.i18n.json
    /// Current Culture's resource file name example: Cultures.i18n-en.json
    /// </summary>
    public class I18n : II18n, IDisposable
    {
        /// <summary>
        /// defaultLanguage is the "default" dictionary from allLanguages. selectedLanguage falls
        /// back to it when no culture matches.
        /// </summary>
        private Dictionary<string, string> defaultLanguage;
        private Dictionary<string, string> selectedLanguage;
        private HashSet<Assembly> scannedAssemblies = new HashSet<Assembly>();
        /// <summary>
        /// Keyed by language id. Each dictionary holds entries from every scanned assembly, with
        /// keys of the form "AssemblyName-lowercasekey".
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> allLanguages = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// Matches names ending in Cultures.i18n.json (default) or Cultures.i18n-xx.json. The text
        /// after the hyphen becomes the language id.
        /// </summary>
        private readonly Regex resourceRegex = new Regex(@"Cultures\.i18n-?(?<language>[^\.]*)?\.json$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private ILogger? logger;
        private const string defaultLangId = "default";

        private CultureInfo? selectedCultureInfo = null;


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="logger">Logger for error and warning messages</param>
        public I18n(ILogger logger)
        {
            Initialize(Thread.CurrentThread.CurrentUICulture, logger);
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="cultureInfo">
        /// Culture to get corresponding language resource file.
        /// If given culture doesn't apply to any language resource file then default language will be chosen.
        /// </param>
        /// <param name="logger">Logger for error and warning messages</param>
        public I18n(CultureInfo cultureInfo, ILogger logger)
        {
            Initialize(cultureInfo, logger);
        }

        private void Initialize(CultureInfo cultureInfo, ILogger logger)
        {
            this.logger = logger;
            SetLanguage(cultureInfo);
        }

        /// <summary>
        /// Get text of given key in current culture's resource file. If given key doesn't found
        /// in current culture resource file then get text from default language file.
        /// </summary>
        /// <param name="key">Keys of resource file entry</param>
        /// <returns>Resource file text of given key</returns>
        public string Get(string key)
        {
            return Get(Assembly.GetCallingAssembly(), key);
        }

        /// <summary>
        /// Get text of given key in current culture's resource file. If given key doesn't found
        /// in current culture resource file then get text from default language file.
        /// </summary>
        /// <param name="assembly">Given assembly containing resource files</param>
        /// <param name="key">Keys of resource file entry</param>
        /// <returns>Resource file text of given key</returns>
        public string Get(Assembly assembly, string key)
        {
            // Resources are loaded on the first lookup for each assembly.
            if (!scannedAssemblies.Contains(assembly))
                LoadTranslations(assembly);

            string mergeResult;
            string assemblyName = assembly.FullName!.Split(',')[0];

            //Add Assembly name to key so that there is no conflict between the key names of different assemblies.
            key = assemblyName + "-" + key.ToLower();
            // The default text is the base. The selected language supplies it only when no default
            // entry exists.
            string defaultValue = defaultLanguage?.GetValueOrDefault(key) ?? selectedLanguage?.GetValueOrDefault(key) ?? String.Empty;
            if (selectedLanguage != null && selectedLanguage.ContainsKey(key))
                mergeResult = MergeLanguage(defaultValue, selectedLanguage![key]);
            else
                mergeResult = MergeLanguage(defaultValue, defaultValue);

            return mergeResult;
        }

        /// <summary>
        /// allLanguages is empty until an assembly is scanned, so LoadTranslations resolves the
        /// choice again afterwards.
        /// </summary>
        public void SetLanguage(CultureInfo cultureInfo)
        {
            selectedCultureInfo = cultureInfo;
            // Lookup order is the full lowercase culture name such as "en-us", then its neutral
            // part "en", then the default language.
            string language = cultureInfo.Name.ToLower();

            selectedLanguage = null;

            if (allLanguages != null)
                if (allLanguages!.ContainsKey(language))
                    selectedLanguage = allLanguages[language];
                else
                {
                    if (language.Contains("-"))
                    {
                        language = language.Split('-')[0];
                        selectedLanguage = allLanguages.ContainsKey(language) ? allLanguages[language] : allLanguages.GetValueOrDefault(defaultLangId);
                    }
                }

            if (selectedLanguage == null)
                selectedLanguage = defaultLanguage;
        }

        public CultureInfo? CurrentCultureInfo
        {
            get { return selectedCultureInfo; }
        }

        public void Dispose()
        {
            allLanguages?.Clear();
            allLanguages = null!;

            selectedLanguage?.Clear();
            selectedLanguage = null!;

            logger = null;
        }

        /// <summary>
        /// merge default language and selected language key-value settings
        /// </summary>
        /// <param name="default"></param>
        /// <param name="local"></param>
        private string MergeLanguage(string @default, string local)
        {
            // Output keys come only from the default value's top-level properties, lowercased, so
            // a property present only in local is dropped. A default value that is not a JSON
            // object yields "{}".
            string result = String.Empty;
            var existingNames = new Dictionary<string, string>();
            var appendNames = new Dictionary<string, string>();

            if (IsJsonString(@default))
            {
                using (var document = JsonDocument.Parse(@default))
                {
                    foreach (var item in document.RootElement.EnumerateObject())
                        existingNames[item.Name.ToLower()] = item.Value.GetRawText();
                }
            }

            if (IsJsonString(local))
            {
                using (var document = JsonDocument.Parse(local))
                {
                    foreach (var item in document.RootElement.EnumerateObject())
                        appendNames[item.Name.ToLower()] = item.Value.GetRawText();
                }
            }

            using (var memoryStream = new MemoryStream())
            using (var writer = new Utf8JsonWriter(memoryStream))
            {
                writer.WriteStartObject();
                foreach (var d in existingNames)
                {
                    string key = d.Key;
                    // A local value replaces the default one for the same key.
                    string value = appendNames.ContainsKey(d.Key) ? appendNames![key].Trim() : existingNames![key];
                    // String values are unescaped. Numbers, booleans and nested objects keep their
                    // raw text with outer quotes trimmed, so 5 is written back as "5".
                    string text = value.StartsWith("\"") ? JsonSerializer.Deserialize<string>(value) ?? String.Empty : GetTextWithoutQuotes(value);
                    // &quot; becomes a literal quote, e.g. "Say &quot;hi&quot;" yields Say "hi".
                    writer.WriteString(key, InsertQuotes(text));
                }

                writer.WriteEndObject();
                writer.Flush();

                result = Encoding.UTF8.GetString(memoryStream.ToArray());
            }

            return result!;
        }

        private string GetTextWithoutQuotes(string input)
        {
            // Strips at most one quote from each end.
            if (input.StartsWith("\""))
                input = input.Substring(1);
            if (input.EndsWith("\""))
                input = input.Substring(0, input.Length-1);

            return input!;
        }

        /// <summary>
        /// Replace &quot; from resource files to "
        /// As Json parser removes or escapes quota in the values in the json file, 
        /// we need to replace &quot; from the json file
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        private string InsertQuotes(string input)
        {
            return input.Replace("&quot;", "\"");
        }

        /// <summary>
        /// Check if given string is a JSON
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        private bool IsJsonString(string json)
        {
            if (string.IsNullOrEmpty(json))
                return false;

            json = json.Trim();

            // Only the outer brace or bracket pair is checked, so malformed content still reaches
            // JsonDocument.Parse and throws there.
            if ((json.StartsWith("{") && json.EndsWith("}")) ||
                (json.StartsWith("[") && json.EndsWith("]")))
                return true;

            return false;
        }

        /// <summary>
        /// Find resource files in given assembly.
        /// </summary>
        /// <param name="assembly">Given Assembly to find resource files</param>
        private void LoadTranslations(Assembly assembly)
        {
            // The assembly is marked before loading, so an assembly whose resources fail to parse
            // is not scanned again.
            scannedAssemblies.Add(assembly);
            string assemblyName = assembly.FullName!.Split(',')[0];

            Match? match;
            foreach (string name in assembly.GetManifestResourceNames())
            {
                match = resourceRegex.Match(name);
                if (match.Success)
                {
                    // The id keeps the casing of the resource name, while SetLanguage looks up
                    // lowercase names. Only lowercase suffixes are therefore matched.
                    string language = match.Groups["language"].Value;
                    if (String.IsNullOrEmpty(language))
                        language = defaultLangId;

                    bool containsLanguage = allLanguages.ContainsKey(language);
                    // An existing dictionary is reused, so entries from several assemblies merge.
                    // A repeated key is overwritten by the later resource.
                    var current = containsLanguage ? allLanguages[language] : new Dictionary<string, string>();

                    try
                    {
                        using (Stream? stream = assembly.GetManifestResourceStream(name))
                        {
                            using var document = JsonDocument.Parse(stream!);

                            foreach (var item in document.RootElement.EnumerateObject())
                                current[assemblyName + "-" + item.Name.ToLower()] = item.Value.GetRawText();
                        }

                        // Only the first default dictionary is kept. It is the same instance as
                        // allLanguages["default"], so it still gains later default entries.
                        if (language.Equals(defaultLangId) && defaultLanguage == null)
                            defaultLanguage = current;

                        if (!containsLanguage)
                            allLanguages[language] = current;
                    }
                    catch (Exception ex)
                    {
                        // A resource that fails to parse is skipped. Entries read before the
                        // failure remain in a dictionary that already existed.
                        if (logger is not null)
                            logger.LogWarning($"Problem on reading resource {name}, error: {ex}");
                    }
                }
            }

            // The selection is resolved again, since new languages may now exist.
            if (selectedCultureInfo != null)
                SetLanguage(selectedCultureInfo);
        }

    }
}
