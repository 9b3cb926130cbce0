// Stand-in for DATEV's KRExport program (DATEV can't be had here). It takes the command-line options the web app's
// DatevDirectService passes and writes, from the clients and years in KrExport.data.csv beside it, either the
// Mandantenliste (data category 39) or one client's "RENLAREL-Mandantendaten" export for a financial year (33),
// as ";"-separated UTF-8 CSV files with a header row. Like KRExport it reports through a protocol file
// (KRExportProtokoll_<time>.txt in the target folder) and its exit code, not through the console.
using System.Text;

namespace KrExportStandIn;

public static class Program
{
    private const string DataFile = "KrExport.data.csv";

    /// <summary>
    /// Usage: KrExport -DatenkategorieId:39 -Format:"Mandantenliste" -Formatversion:"1" -Zieldatenpfad:"DIR" -Zieldatei:"FILE"
    ///        [-Berater:N -Mandant:N -WJBeginn:YEAR] [-StatusmeldungenUnterdruecken:ja] [-Zeichensatz:"Unicode (UTF-8)"]
    /// </summary>
    public static int Main(string[] args)
    {
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string arg in args)
        {
            int colon = arg.IndexOf(':');
            if (!arg.StartsWith('-') || colon < 0)
            {
                return Fail(null, $"Ungültiger Parameter '{arg}'.");
            }

            options[arg[1..colon]] = arg[(colon + 1)..].Trim('"');
        }

        options.TryGetValue("Zieldatenpfad", out string? targetFolder);
        if (string.IsNullOrWhiteSpace(targetFolder) || !options.TryGetValue("Zieldatei", out string? targetFile) || string.IsNullOrWhiteSpace(targetFile))
        {
            return Fail(targetFolder, "Zieldatenpfad und Zieldatei müssen angegeben werden.");
        }

        if (options.TryGetValue("Zeichensatz", out string? charset) && charset != "Unicode (UTF-8)")
        {
            return Fail(targetFolder, $"Zeichensatz '{charset}' wird nicht unterstützt.");
        }

        Directory.CreateDirectory(targetFolder);
        List<string[]> data = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, DataFile), Encoding.UTF8)
            .Skip(1)
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .Select(line => line.Split(';'))
            .ToList();
        options.TryGetValue("DatenkategorieId", out string? category);
        options.TryGetValue("Format", out string? format);

        var lines = new List<string>();
        switch ((category, format))
        {
            case ("39", "Mandantenliste"):
                lines.Add("Berater;Mandant;Jahr;Name");
                lines.AddRange(data.Select(row => $"{row[0]};{row[1]};{row[2]};{Quote(row[3])}").Distinct());
                break;
            case ("33", "RENLAREL-Mandantendaten"):
                options.TryGetValue("Berater", out string? advisor);
                options.TryGetValue("Mandant", out string? client);
                options.TryGetValue("WJBeginn", out string? year);
                if (!data.Any(row => row[0] == advisor && row[1] == client))
                {
                    return Fail(targetFolder, $"Mandant {advisor}/{client} ist nicht vorhanden.");
                }

                var rows = data.Where(row => row[0] == advisor && row[1] == client && row[2] == year).ToList();
                if (rows.Count == 0)
                {
                    return Fail(targetFolder, $"Mandant {advisor}/{client} hat kein Wirtschaftsjahr {year}.");
                }

                lines.Add("Berater;Mandant;Name;Kontenrahmen;Sachkontenlaenge;WJBeginn");
                lines.AddRange(rows.Select(row => $"{row[0]};{row[1]};{Quote(row[3])};{row[4]};{row[5]};{row[6]}"));
                break;
            default:
                return Fail(targetFolder, $"Datenkategorie {category} mit Format '{format}' ist nicht vorhanden.");
        }

        File.WriteAllLines(Path.Combine(targetFolder, targetFile), lines, new UTF8Encoding(false));
        WriteProtocol(targetFolder, $"Export nach {targetFile} beendet: {lines.Count - 1} Datensätze.");
        return 0;
    }

    private static string Quote(string value) => $"\"{value.Replace("\"", "\"\"")}\"";

    private static int Fail(string? targetFolder, string message)
    {
        if (!string.IsNullOrWhiteSpace(targetFolder))
        {
            Directory.CreateDirectory(targetFolder);
            WriteProtocol(targetFolder, "Fehler: " + message);
        }

        return 1;
    }

    private static void WriteProtocol(string targetFolder, string message)
    {
        string file = Path.Combine(targetFolder, $"KRExportProtokoll_{DateTime.Now:yyyyMMdd_HHmmssfff}.txt");
        File.WriteAllText(file, $"{DateTime.Now:dd.MM.yyyy HH:mm:ss} {message}{Environment.NewLine}", Encoding.UTF8);
    }
}
