// Stand-in SMTP server: one client connection. Speaks the commands MailKit's SmtpClient sends (EHLO/HELO, AUTH PLAIN/LOGIN,
// MAIL, RCPT, DATA, RSET, NOOP, QUIT; no TLS, no CHUNKING offered) and writes each message to the folder as an .eml file,
// headed by X-Envelope-From/X-Envelope-To lines with the envelope the client gave.
using System.Text;

namespace SmtpListener;

public sealed class Session
{
    private static int counter;

    private readonly Stream stream;
    private readonly string folder;
    private readonly string? user;
    private readonly string? password;
    private string? from;
    private readonly List<string> recipients = new();

    /// <param name="user">The one login accepted, with <paramref name="password"/>; null: any login.</param>
    public Session(Stream stream, string folder, string? user, string? password)
    {
        this.stream = stream;
        this.folder = folder;
        this.user = user;
        this.password = password;
    }

    public async Task RunAsync()
    {
        // Latin1 maps each byte to one char and back, so 8-bit message bodies are kept as sent.
        using var reader = new StreamReader(this.stream, Encoding.Latin1);
        await this.ReplyAsync("220 127.0.0.1 SMTP stand-in ready");
        while (await reader.ReadLineAsync() is { } line)
        {
            string verb = (line.Length >= 4 ? line[..4] : line).ToUpperInvariant();
            switch (verb)
            {
                case "EHLO":
                    await this.ReplyAsync("250-127.0.0.1 greets you\r\n250-8BITMIME\r\n250-SMTPUTF8\r\n250-AUTH PLAIN LOGIN\r\n250 SIZE 104857600");
                    break;
                case "HELO":
                    await this.ReplyAsync("250 127.0.0.1");
                    break;
                case "AUTH":
                    await this.ReplyAsync(await this.AuthenticateAsync(reader, line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                        ? "235 Authentication successful"
                        : "535 Authentication credentials invalid");
                    break;
                case "MAIL":
                    this.from = Address(line);
                    this.recipients.Clear();
                    await this.ReplyAsync(this.from == null ? "501 Syntax: MAIL FROM:<address>" : "250 OK");
                    break;
                case "RCPT":
                    string? recipient = Address(line);
                    if (this.from == null || recipient == null)
                    {
                        await this.ReplyAsync(this.from == null ? "503 MAIL first" : "501 Syntax: RCPT TO:<address>");
                        break;
                    }

                    this.recipients.Add(recipient);
                    await this.ReplyAsync("250 OK");
                    break;
                case "DATA":
                    if (this.recipients.Count == 0)
                    {
                        await this.ReplyAsync("503 RCPT first");
                        break;
                    }

                    await this.ReplyAsync("354 End data with <CR><LF>.<CR><LF>");
                    string file = await this.SaveAsync(reader);
                    this.from = null;
                    this.recipients.Clear();
                    await this.ReplyAsync($"250 OK queued as {Path.GetFileNameWithoutExtension(file)}");
                    break;
                case "RSET":
                    this.from = null;
                    this.recipients.Clear();
                    await this.ReplyAsync("250 OK");
                    break;
                case "NOOP":
                    await this.ReplyAsync("250 OK");
                    break;
                case "QUIT":
                    await this.ReplyAsync("221 Bye");
                    return;
                default:
                    await this.ReplyAsync("502 Command not implemented");
                    break;
            }
        }
    }

    /// <summary>
    /// AUTH PLAIN ("\0user\0password") or AUTH LOGIN (user, then password), each part base64, given on the AUTH line or asked for.
    /// </summary>
    private async Task<bool> AuthenticateAsync(StreamReader reader, string[] words)
    {
        string mechanism = words.Length > 1 ? words[1].ToUpperInvariant() : "";
        string? first = words.Length > 2 ? words[2] : null;
        string[] login;
        if (mechanism == "PLAIN")
        {
            login = Decode(first ?? await this.AskAsync(reader, "")).Split('\0');
            login = login.Length == 3 ? login[1..] : login;
        }
        else if (mechanism == "LOGIN")
        {
            login = [Decode(first ?? await this.AskAsync(reader, "VXNlcm5hbWU6")), Decode(await this.AskAsync(reader, "UGFzc3dvcmQ6"))];
        }
        else
        {
            return false;
        }

        return login.Length == 2 && (this.user == null || (login[0] == this.user && login[1] == this.password));
    }

    private async Task<string> AskAsync(StreamReader reader, string challenge)
    {
        await this.ReplyAsync("334 " + challenge);
        return await reader.ReadLineAsync() ?? "";
    }

    private static string Decode(string base64)
    {
        try
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }
        catch (FormatException)
        {
            return "";
        }
    }

    /// <summary>
    /// Reads the message up to the lone "." line, undoes the dot-stuffing and writes it (complete, then renamed) as an .eml file.
    /// </summary>
    private async Task<string> SaveAsync(StreamReader reader)
    {
        var message = new StringBuilder();
        message.Append("X-Envelope-From: <").Append(this.from).Append(">\r\n");
        message.Append("X-Envelope-To: ").Append(string.Join(", ", this.recipients.Select(r => $"<{r}>"))).Append("\r\n");
        while (await reader.ReadLineAsync() is { } line && line != ".")
        {
            message.Append(line.StartsWith('.') ? line[1..] : line).Append("\r\n");
        }

        string name = $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Environment.ProcessId}-{Interlocked.Increment(ref counter)}";
        string temporary = Path.Combine(this.folder, name + ".tmp");
        string file = Path.Combine(this.folder, name + ".eml");
        await File.WriteAllTextAsync(temporary, message.ToString(), Encoding.Latin1);
        File.Move(temporary, file);
        Console.WriteLine($"{file}: from <{this.from}> to {string.Join(", ", this.recipients)}");
        return file;
    }

    /// <summary>
    /// The address between the angle brackets of "MAIL FROM:&lt;a&gt; ..." or "RCPT TO:&lt;a&gt; ..."; null when there is none.
    /// </summary>
    private static string? Address(string line)
    {
        int colon = line.IndexOf(':');
        int open = line.IndexOf('<', Math.Max(colon, 0));
        int close = open < 0 ? -1 : line.IndexOf('>', open);
        return colon < 0 || open < 0 || close < 0 ? null : line[(open + 1)..close];
    }

    private async Task ReplyAsync(string reply)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(reply + "\r\n");
        await this.stream.WriteAsync(bytes);
        await this.stream.FlushAsync();
    }
}
