/*
 * Loads per-language JSON string tables embedded in assemblies and answers lookups with the
 * selected language merged over the default table. An assembly is scanned on its first lookup.
 * Resources whose names end in Cultures.i18n-xx.json fill a table for that language, and a name
 * without a suffix fills the shared default table. Every key is prefixed with the assembly's
 * simple name. SetLanguage picks a table from the culture name, falling back to the neutral
 * language and then to the default table, and each scan re-runs it so that tables loaded later are
 * picked up.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text;
using System.Threading;

namespace RENLAREL.Core
{
    public class I18n: II18n, IDisposable
    {
        private const string defaultLangId = "default";
        /// <summary>
        /// Points to the same dictionary object stored under "default" in allLanguages, so default
        /// resources from later assemblies add into it.
        /// </summary>
        private Dictionary<string, string>? defaultLanguage;
        private Dictionary<string, string>? selectedLanguage;
        private CultureInfo selectedCultureInfo = null;
        private HashSet<Assembly> scannedAssemblies = new HashSet<Assembly>();
        private Dictionary<string, Dictionary<string, string>> allLanguages = new Dictionary<string, Dictionary<string, string>> ();
        /// <summary>
        /// Matches names ending in Cultures.i18n.json or Cultures.i18n-&lt;language&gt;.json. For
        /// example, X.Cultures.i18n-fr.json captures fr, and X.Cultures.i18n.json captures nothing,
        /// which LoadTranslations maps to default.
        /// </summary>
        private readonly Regex resourceRegex = new Regex("Cultures\\.i18n-?(?<language>[^\\.]*)?\\.json$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private ILogger? logger;
        public I18n(ILogger? logger)
        {
            Initialize(Thread.CurrentThread.CurrentUICulture, logger);
        }
        public I18n(CultureInfo cultureInfo, ILogger? logger)
        {
            Initialize(cultureInfo, logger);
        }
        private void Initialize(CultureInfo cultureInfo, ILogger? logger)
        {
            this.logger = logger;
            SetLanguage(cultureInfo);
        }
        public string Get(string key)
        {
            // Uses the assembly that called Get, so each assembly reads its own prefixed keys.
            return Get(Assembly.GetCallingAssembly(), key);
        }

        public string Get(Assembly assembly, string key)
        {
            if (!scannedAssemblies.Contains(assembly)) LoadTranslations(assembly);
            string result;
            string? assemblyName = assembly.FullName?.Split(',')[0];
            // Builds the composite table key, so assembly MyApp with key Title becomes
            // "MyApp-title"; only the key part is lower-cased.
            key = assemblyName + "-" + key.ToLower();
            // The base text comes from the default table, then from the selected table, and is
            // empty if neither has the key.
            string @default = defaultLanguage?.GetValueOrDefault(key) ?? selectedLanguage?.GetValueOrDefault(key) ?? string.Empty;
            // When the selected language lacks the key, the base text is merged with itself, so
            // the output still goes through the same normalization.
            if (selectedLanguage != null && selectedLanguage.ContainsKey(key)) result = MergeLanguage(@default, selectedLanguage[key]); else result=MergeLanguage(@default,@default);
            return result;
        }
        public void SetLanguage(CultureInfo cultureInfo)
        {
            selectedCultureInfo = cultureInfo;
            // Culture names are lower-cased before lookup. For example, fr-CA tries "fr-ca", then
            // "fr", then the default table.
            string language = cultureInfo.Name.ToLower();
            selectedLanguage = null;
            if (allLanguages != null)
                if (allLanguages.ContainsKey(language)) selectedLanguage = allLanguages[language];
                else
                {
                    if (language.Contains("-"))
                    {
                        language = language.Split('-')[0];
                        // This can still be null if no default table has been loaded yet.
                        selectedLanguage = allLanguages.ContainsKey(language) ? allLanguages[language]: allLanguages.GetValueOrDefault(defaultLangId);
                    }
                }
            // A name without a dash that is not found, such as the invariant culture's empty name,
            // lands here. The result stays null until some assembly has supplied a default table.
            if (selectedLanguage == null)
                selectedLanguage = defaultLanguage;
        }
        public CultureInfo CurrentCultureInfo { get => selectedCultureInfo; }

        public void Dispose()
        {
            // The language dictionaries are shared by reference, so clearing selectedLanguage also
            // empties the same object that was held in allLanguages.
            allLanguages?.Clear();
            allLanguages = null;
            selectedLanguage?.Clear();
            selectedLanguage = null;
            logger = null;
        }

        /// <summary>
        /// Builds a JSON object whose keys come only from the default value. For each default
        /// field, the local field with the same lower-cased name wins if present, and local fields
        /// that are missing from the default are dropped. A value that does not look like an object
        /// or array, such as a plain quoted string, adds nothing, so the result is then "{}".
        /// </summary>
        private string MergeLanguage(string @default, string local)
        {
            string merge = string.Empty;
            Dictionary<string, string> defaultDictionary = new();
            Dictionary<string, string> localDictionary = new();
            if (IsJsonString(@default))
            {
                using var jsonDefaultDocument = JsonDocument.Parse(@default);
                foreach(var property in jsonDefaultDocument.RootElement.EnumerateObject())
                    defaultDictionary[property.Name.ToLower()] = property.Value.GetRawText();
            }
            if (IsJsonString(local))
            {
                using var jsonLocalDocument = JsonDocument.Parse(local);
                foreach (JsonProperty property in jsonLocalDocument.RootElement.EnumerateObject())
                    localDictionary[property.Name.ToLower()] = property.Value.GetRawText();
            }

            using (var stream = new MemoryStream())
            {

                using var writer = new Utf8JsonWriter(stream);
                writer.WriteStartObject();
                foreach (var pair in defaultDictionary)
                {
                    var key = pair.Key;
                    // Local raw text is trimmed, while default raw text is used as stored.
                    var value = localDictionary.ContainsKey(pair.Key) ? localDictionary[key].Trim() : defaultDictionary[key];
                    // A quoted value is unescaped as a JSON string. Any other raw text, such as 42
                    // or a nested object, is kept with at most one leading and one trailing quote
                    // removed.
                    var text = value.StartsWith("\"") ? JsonSerializer.Deserialize<string>(value) ?? string.Empty : GetTextWithoutQuotes(value);
                    // Turns &quot; into a literal quote before writing, and WriteString then
                    // escapes that quote again in the output.
                    writer.WriteString(key, InsertQuotes(text));
                }
                writer.WriteEndObject();
                // The writer buffers its output, so it must flush before ToArray reads the stream.
                // The writer itself is disposed only when the method's scope ends.
                writer.Flush();
                merge = Encoding.UTF8.GetString(stream.ToArray());
            }
            return merge;
        }

        private string GetTextWithoutQuotes(string input) 
        { 
            if(input.StartsWith("\"")) input=input.Substring(1);
            if(input.EndsWith("\"")) input=input.Substring(0,input.Length-1);
            return input;
        }

        private string InsertQuotes(string input)
        {
            return input.Replace("&quot;", "\"");
        }

        /// <summary>
        /// Only checks the matching outer brackets after trimming and does not parse, so "{oops}"
        /// passes here and fails in JsonDocument.Parse.
        /// </summary>
        private bool IsJsonString(string json)
        {
            if (string.IsNullOrEmpty(json))
                return false;
            json = json.Trim();
            if ((json.StartsWith("{") && json.EndsWith("}")) || (json.StartsWith("[") && json.EndsWith("]")))
                return true;
            return false;

        }
        private void LoadTranslations(Assembly assembly)
        {
            // The assembly is marked as scanned before its resources are read, so a resource that
            // fails is not retried on later lookups.
            scannedAssemblies.Add(assembly);
            string? assemblyName=assembly.FullName?.Split(',')[0];
            foreach (var name in assembly.GetManifestResourceNames())
            {
                var match = resourceRegex.Match(name);
                if (match.Success)
                {
                    var language = match.Groups["language"].Value;
                    if (string.IsNullOrEmpty(language)) language=defaultLangId;
                    var languageExists = allLanguages.ContainsKey(language);
                    // Resources for the same language from different assemblies share one
                    // dictionary. A repeated key from the same assembly is overwritten by the
                    // resource read later.
                    var languageDictionary = languageExists ? allLanguages[language] : new Dictionary<string, string>();
                    try
                    {
                        using (var stream = assembly.GetManifestResourceStream(name))
                        {
                            using var jsonDocument = JsonDocument.Parse(stream);
                            foreach (var property in jsonDocument.RootElement.EnumerateObject())
                                languageDictionary[assemblyName + '-' + property.Name.ToLower()] = property.Value.GetRawText();
                        }
                        if (language.Equals(defaultLangId) && defaultLanguage==null) 
                            defaultLanguage = languageDictionary;
                        // A new language is registered only after its resource parses. Entries
                        // already added to an existing language stay even if the parse fails
                        // partway.
                        if (!languageExists) allLanguages[language] = languageDictionary;
                    }
                    catch (Exception ex)
                    {
                        // A bad resource is logged and skipped, and the scan continues with the
                        // remaining names.
                        this.logger?.LogWarning($"Problem on reading resource {name}, error: {ex}");
                    }
                }
            }
            // Re-selects the language so that tables from this scan become visible to the current
            // culture.
            if (selectedCultureInfo != null)
                SetLanguage(selectedCultureInfo); 
        }
    }
}
