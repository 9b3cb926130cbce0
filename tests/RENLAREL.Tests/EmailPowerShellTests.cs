using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;
using RENLAREL.Models.Emails;
using RENLAREL.Models.Integration.StepDetails;
using RENLAREL.Models.Integration.StepDetails.EmailStepDetails;
using RENLAREL.Models.Parameters;
using RENLAREL.Services.Emails;
using RENLAREL.Services.Schedulers.EmailScheduler;
using Xunit;
using static RENLAREL.Tests.StandInApp;

namespace RENLAREL.Tests;

/// <summary>
/// Starts the SMTP stand-in (stubs/SmtpListener) on a free loopback port, accepting the login <see cref="User"/>/<see cref="Password"/>;
/// it writes each message it receives into <see cref="Folder"/>.
/// </summary>
public sealed class SmtpListenerStandIn : IDisposable
{
    public const string User = "renlarel";
    public const string Password = "secret";

    private readonly Process process;

    public SmtpListenerStandIn()
    {
        this.Port = FreePort();
        this.Folder = Path.Combine(Path.GetTempPath(), "renlarel-mail-" + this.Port);
        this.process = StartStub("SmtpListener", this.Port, "--folder", this.Folder, "--user", User, "--password", Password);
    }

    public int Port { get; }

    public string Folder { get; }

    /// <summary>
    /// The message with this subject, as soon as it has arrived (up to 30 s).
    /// </summary>
    public async Task<MimeMessage> Receive(string subject)
    {
        for (var i = 0; i < 300; i++)
        {
            foreach (var file in Directory.GetFiles(this.Folder, "*.eml"))
            {
                var message = await MimeMessage.LoadAsync(file);
                if (message.Subject == subject)
                    return message;
            }

            await Task.Delay(100);
        }

        throw new TimeoutException($"No mail '{subject}' reached the listener.");
    }

    public void Dispose()
    {
        this.process.Kill();
        this.process.WaitForExit();
        Directory.Delete(this.Folder, true);
    }
}

/// <summary>
/// The Email step and the email scheduler sending through the SMTP stand-in, and the PowerShell step running pwsh
/// (the PowerShell dotnet tool, found on PATH), with the app's database on the SQL Server stand-in.
/// </summary>
public class EmailPowerShellTests : IClassFixture<SqlServerStandIn>, IClassFixture<SmtpListenerStandIn>, IDisposable
{
    private readonly SqlServerStandIn database;
    private readonly SmtpListenerStandIn mail;
    private readonly List<StandInApp> apps = new();

    public EmailPowerShellTests(SqlServerStandIn database, SmtpListenerStandIn mail)
    {
        this.database = database;
        this.mail = mail;
    }

    public void Dispose()
    {
        this.apps.ForEach(app => app.Dispose());
    }

    /// <summary>
    /// The app sending through the SMTP stand-in; the PowerShell step also needs the file system (its script goes to a temporary file).
    /// </summary>
    private StandInApp App(string smtpPassword = SmtpListenerStandIn.Password, bool powershellEnabled = true)
    {
        var app = new StandInApp(this.database, new Dictionary<string, string>
        {
            ["AppConfiguration:EmailConfig:SmtpPort"] = this.mail.Port.ToString(),
            ["AppConfiguration:EmailConfig:SmtpUser"] = SmtpListenerStandIn.User,
            ["AppConfiguration:EmailConfig:SmtpPassword"] = smtpPassword,
            ["AppConfiguration:CoreSettings:PowershellEnabled"] = powershellEnabled.ToString(),
            ["AppConfiguration:CoreSettings:FileSystemAccessEnabled"] = "true"
        });
        this.apps.Add(app);
        return app;
    }

    private static PowerShellScriptStepDetails Script(string script, params StepDetailsParameter[] parameters) => new()
    {
        PowershellVersion = "6+ (Core) - 64bit",
        PowershellScriptSource = PowershellScriptSource.CustomScript,
        PowershellScriptContent = script,
        Parameters = parameters.ToList()
    };

    [Fact]
    public async Task EmailStepSendsTheMailWithItsRecipientsAndAttachment()
    {
        var details = new EmailStepDetails
        {
            To = new[] { "anna@example.com", "bob@example.com" },
            Subject = "Monthly figures",
            Text = "<p>The figures are attached.</p>",
            Attachments = { new SqlScriptAttachment { Name = "Figures", Script = "SELECT 'A1' AS Code, 42 AS Amount", FileName = "figures", ExportType = SqlScriptEmailAttachmentExportType.CSV } }
        };

        var (status, log) = await this.App().RunStep(details, "Mail figures");
        var message = await this.mail.Receive("Monthly figures");

        Assert.Equal("Success", status);
        Assert.Contains(log, entry => entry.LogMessage == "Added SqlScriptAttachment (Figures)");
        Assert.Equal(new[] { "anna@example.com", "bob@example.com" }, message.To.Mailboxes.Select(m => m.Address));
        Assert.Equal("renlarel@localhost", message.From.Mailboxes.Single().Address);
        var attachment = (MimePart)message.Attachments.Single();
        Assert.Equal("figures.csv", attachment.FileName);
        using var content = new MemoryStream();
        await attachment.Content.DecodeToAsync(content);
        Assert.Equal(new[] { "Code,Amount", "A1,42" }, System.Text.Encoding.UTF8.GetString(content.ToArray()).Split("\r\n", StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public async Task EmailSchedulerSendsAPendingMailAndMarksItSent()
    {
        var services = this.App().Services.CreateScope().ServiceProvider;
        var emails = services.GetRequiredService<IEmailService>();
        var emailID = await emails.CreateEmail(Credentials, new Email { EmailRecipients = "carl@example.com", EmailSubject = "Due mail", EmailText = "Hello" });

        await services.GetRequiredService<IEmailScheduler>().RunInitialJob(Credentials);
        var message = await this.mail.Receive("Due mail");

        Assert.Equal("carl@example.com", message.To.Mailboxes.Single().Address);
        Assert.Equal(EmailStatus.Sent, (await emails.GetAllEmails(Credentials)).Single(e => e.EmailID == emailID).EmailStatus);
    }

    [Fact]
    public async Task EmailSchedulerSendsTheLaterMailsWhenAnOlderOneCannotBeSent()
    {
        var services = this.App().Services.CreateScope().ServiceProvider;
        var emails = services.GetRequiredService<IEmailService>();
        await emails.CreateEmail(Credentials, new Email { EmailRecipients = "dora@example.com", EmailSubject = "Report with a removed file", EmailText = "See the file", EmailAttachments = "removed-report" });
        await Task.Delay(50);
        var emailID = await emails.CreateEmail(Credentials, new Email { EmailRecipients = "eve@example.com", EmailSubject = "Later mail", EmailText = "Hello" });

        await services.GetRequiredService<IEmailScheduler>().RunInitialJob(Credentials);

        Assert.Equal(EmailStatus.Sent, (await emails.GetAllEmails(Credentials)).Single(e => e.EmailID == emailID).EmailStatus);
        Assert.Equal("eve@example.com", (await this.mail.Receive("Later mail")).To.Mailboxes.Single().Address);
    }

    [Fact]
    public async Task EmailStepFailsWhenTheSmtpServerRefusesTheLogin()
    {
        var details = new EmailStepDetails { To = new[] { "anna@example.com" }, Subject = "Never sent", Text = "x" };

        var (status, log) = await this.App(smtpPassword: "wrong").RunStep(details, "Mail nowhere");

        Assert.Equal("Error", status);
        Assert.Contains(log, entry => entry.LogLevelCODE == "ERROR" && entry.LogMessage.StartsWith("Couldn't connect to the SMTP server"));
    }

    [Fact]
    public async Task PowerShellStepWritesItsOutputToTheStepLog()
    {
        var details = Script("param([string]$Name, [int]$Count)\nWrite-Output \"Hello $Name, $($Count + 1)\"",
            new StepDetailsParameter { Name = "Name", Value = "big \"world\"", Type = "text" },
            new StepDetailsParameter { Name = "Count", Value = "41", Type = "numeric" });

        var (status, log) = await this.App().RunStep(details, "Greeting");

        Assert.Equal("Success", status);
        Assert.Contains(log, entry => entry.LogLevelCODE == "INFO" && entry.LogMessage == "Hello big \"world\", 42");
    }

    [Fact]
    public async Task PowerShellStepFailsOnANonZeroExitCode()
    {
        var (status, log) = await this.App().RunStep(Script("Write-Output 'before exit'\nexit 3"), "Exit 3");

        Assert.Equal("Error", status);
        Assert.Contains(log, entry => entry.LogMessage == "before exit");
    }

    [Fact]
    public async Task PowerShellStepIsRefusedWhenDisabled()
    {
        var (status, log) = await this.App(powershellEnabled: false).RunStep(Script("Write-Output 'never'"), "Refused");

        Assert.Equal("Error", status);
        Assert.Contains(log, entry => entry.LogLevelCODE == "ERROR" && entry.LogMessage == "Powershell step execution has been disabled by the administrators");
        Assert.DoesNotContain(log, entry => entry.LogMessage == "never");
    }
}
