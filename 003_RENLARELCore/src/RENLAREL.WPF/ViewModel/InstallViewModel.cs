/*
 * Drives the last page of the setup wizard, which turns the settings gathered earlier into an
 * installed service. InstallCmd runs the whole sequence. It extracts the embedded setup.msi and
 * two JSON templates into a new temp folder. It writes settings, fresh GUIDs and rewritten config
 * files into the MSI's Property table and summary stream, reserves URLs and runs msiexec quietly.
 * After that it can create a desktop shortcut and download and run an extra setup. Each helper
 * returns a Status, and Validate turns a failed one into the Failed state, which the command
 * checks after every step before going on. Setting InstallState is what switches the buttons,
 * progress bar and messages the view shows.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Deployment.WindowsInstaller;
using RENLAREL.Core.Data;
using RENLAREL.Core.Extensions;
using RENLAREL.Core.Task;
using RENLAREL.Core.Utils;
using RENLAREL.WPF.Commands;
using RENLAREL.WPF.View;
using RENLAREL.WPF.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;

namespace RENLAREL.WPF.ViewModel
{
    public class InstallViewModel : ViewModelBase
    {
        /// <summary>
        /// Each value has its own branch in the InstallState setter, and that branch decides which
        /// parts of the page are visible.
        /// </summary>
        public enum InstallStateEnum
        {
            NotStarted,
            Installing,
            Failed,
            Finished
        }

        /// <summary>
        /// Localized texts, filled in Initialize by deserializing the language JSON stored under
        /// the key "InstallViewModel".
        /// </summary>
        public class Resource
        {
            public string Title { get; set; }

            public string Subtitle { get; set; }

            public string OpenApplicationInBrowserLabel { get; set; }
            public string InstallPentahoLabel { get; set; }

            public string CreateShortcutLabel { get; set; }

            /// <summary>
            /// These failure texts are used as format strings with one argument: the extraction
            /// Status message, the MSI property name, or, for ExceptionOnInstall, the exception
            /// serialized as JSON.
            /// </summary>
            public string ExceptionOnInstall { get; set; }
            public string OnInstallFailedToExtractFiles { get; set; }
            public string OnInstallFailedToUpdateMSIProp { get; set; }
            public string PreparingToInstallMessage { get; set; }
            public string DownloadingPentahoMessage { get; set; }
            public string InstallingPentahoMessage { get; set; }
            public string InstallingMessage { get; set; }
            public string InstallSuccessMessage { get; set; }
            public string InstallFailedMessage { get; set; }
            /// <summary>
            /// Formatted with the full path of the copied installer log and appended to the failure
            /// message.
            /// </summary>
            public string PathToLogFileMessage { get; set; }


            public string BackLabel { get; set; }
            public string InstallLabel { get; set; }
            public string CancelLabel { get; set; }
            public string QuitLabel { get; set; }
            public string CloseLabel { get; set; }
        }

        /// <summary>
        /// Backing field of R. Every user-visible text below is read from it, so it must be set
        /// before any command runs, and Initialize does that for both constructors.
        /// </summary>
        private Resource r;
        private IApplication application;
        private ILogger logger;
        private bool busy = false;
        private string message = string.Empty;
        /// <summary>
        /// The option flags are read late: CreateShortcut and InstallPentaho only after msiexec
        /// succeeds, and OpenAppOnExit only when QuitCmd runs.
        /// </summary>
        private bool openAppOnExit = true;
        private bool installPentaho = false;
        private bool createShortcut = true;
        /// <summary>
        /// A percentage used only during the download. The bar stays indeterminate until then.
        /// </summary>
        private double progressValue = 0;
        private bool isIndeterminate = true;
        private bool isOptionsEnabled = true;
        private InstallStateEnum installState = InstallStateEnum.NotStarted;
        /// <summary>
        /// These visibility defaults equal what the NotStarted branch of InstallState sets, so the
        /// page starts in that state without the setter having run.
        /// </summary>
        private Visibility commandBarVisible = Visibility.Visible;
        private Visibility quitCmdVisible = Visibility.Hidden;
        private Visibility closeCmdVisible = Visibility.Hidden;
        private Visibility progressBarVisible = Visibility.Collapsed;
        private Visibility messageVisible = Visibility.Hidden;
        private Visibility errorMessageVisible = Visibility.Collapsed;

        /// <summary>
        /// Parameterless constructor. It passes a DummyApplication and NullLogger.Instance to the
        /// main constructor, so the view model can be built without a running application.
        /// </summary>
        public InstallViewModel() : this(application: new DummyApplication(), logger: NullLogger.Instance)
        {
            // Empty Constructor
        }

        /// <summary>
        /// Every instance goes through Initialize, so R, the title and the subtitle are set before
        /// the object is returned.
        /// </summary>
        public InstallViewModel(IApplication application, ILogger logger)
        {
            Initialize(application, logger);
        }

        /// <summary>
        /// True while InstallCmd runs, and cleared in its finally block whatever the outcome. The
        /// designer branch in Initialize also sets it.
        /// </summary>
        public bool Busy
        {
            get => busy;
            set
            {
                busy = value; OnPropertyChanged();
            }
        }

        /// <summary>
        /// Status text under the progress bar. Validate and the catch in InstallCmd overwrite it,
        /// and a failed msiexec run appends the log path to it.
        /// </summary>
        public string Message
        {
            get => message;
            set
            {
                message = value; OnPropertyChanged();
            }
        }


        public double ProgressValue
        {
            get => progressValue;
            set
            {
                progressValue = value; OnPropertyChanged();
            }
        }

        public bool IsIndeterminate
        {
            get => isIndeterminate;
            set
            {
                isIndeterminate = value; OnPropertyChanged();
            }
        }

        /// <summary>
        /// Setting this fans out to the visibility properties and IsOptionsEnabled, then raises its
        /// own change notification last.
        /// </summary>
        public InstallStateEnum InstallState
        {
            get => installState;
            set
            {
                installState = value;
                switch (value)
                {
                    case InstallStateEnum.NotStarted:
                        CommandBarVisible = Visibility.Visible;
                        QuitCmdVisible = Visibility.Hidden;
                        CloseCmdVisible = Visibility.Hidden;
                        ProgressBarVisible = Visibility.Collapsed;
                        MessageVisible = Visibility.Hidden;
                        ErrorMessageVisible = Visibility.Collapsed;
                        IsOptionsEnabled = true;
                        break;
                    // Installing leaves QuitCmdVisible and CloseCmdVisible as they were, so they
                    // stay hidden when coming from NotStarted.
                    case InstallStateEnum.Installing:
                        CommandBarVisible = Visibility.Hidden;
                        ProgressBarVisible = Visibility.Visible;
                        MessageVisible = Visibility.Visible;
                        ErrorMessageVisible = Visibility.Collapsed;
                        IsOptionsEnabled = false;
                        break;
                    // Failed offers only Close and shows the error text in place of the normal
                    // message.
                    case InstallStateEnum.Failed:
                        CommandBarVisible = Visibility.Hidden;
                        QuitCmdVisible = Visibility.Hidden;
                        CloseCmdVisible = Visibility.Visible;
                        ProgressBarVisible = Visibility.Collapsed;
                        MessageVisible = Visibility.Collapsed;
                        ErrorMessageVisible = Visibility.Visible;
                        IsOptionsEnabled = false;
                        break;
                    // Finished offers Quit, which may open the application in a browser, and keeps
                    // the last message visible.
                    case InstallStateEnum.Finished:
                        CommandBarVisible = Visibility.Hidden;
                        QuitCmdVisible = Visibility.Visible;
                        CloseCmdVisible = Visibility.Hidden;
                        ProgressBarVisible = Visibility.Collapsed;
                        MessageVisible = Visibility.Visible;
                        ErrorMessageVisible = Visibility.Collapsed;
                        IsOptionsEnabled = false;
                        break;
                }
                OnPropertyChanged();
            }
        }

        public Visibility CommandBarVisible
        {
            get => commandBarVisible;
            set
            {
                commandBarVisible = value;
                OnPropertyChanged();
            }
        }

        public Visibility QuitCmdVisible
        {
            get => quitCmdVisible;
            set
            {
                quitCmdVisible = value;
                OnPropertyChanged();
            }
        }

        public Visibility CloseCmdVisible
        {
            get => closeCmdVisible;
            set
            {
                closeCmdVisible = value;
                OnPropertyChanged();
            }
        }

        public Visibility ProgressBarVisible
        {
            get => progressBarVisible;
            set
            {
                progressBarVisible = value;
                OnPropertyChanged();
            }
        }

        public Visibility MessageVisible
        {
            get => messageVisible;
            set
            {
                messageVisible = value;
                OnPropertyChanged();
            }
        }

        public Visibility ErrorMessageVisible
        {
            get => errorMessageVisible;
            set
            {
                errorMessageVisible = value;
                OnPropertyChanged();
            }
        }

        public bool OpenAppOnExit
        {
            get => openAppOnExit;
            set
            {
                openAppOnExit = value;
                OnPropertyChanged();
            }
        }

        public bool InstallPentaho
        {
            get => installPentaho;
            set
            {
                installPentaho = value;
                OnPropertyChanged();
            }
        }

        public bool CreateShortcut
        {
            get => createShortcut;
            set
            {
                createShortcut = value;
                OnPropertyChanged();
            }
        }

        public bool IsOptionsEnabled
        {
            get => isOptionsEnabled;
            set
            {
                isOptionsEnabled = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// A new RelayCommand is built on every get. It only forwards to the application's own
        /// cancel command.
        /// </summary>
        public ICommand CancelCmd
        {
            get
            {
                return new RelayCommand(o => application.CancelCmd.Execute(null));
            }
        }

        /// <summary>
        /// Goes back by building a fresh AdministratorsViewModel and view over the same application
        /// and logger, then making that view the window content before setting its focus.
        /// </summary>
        public ICommand BackCmd
        {
            get
            {
                return new RelayCommand(o =>
                {
                    AdministratorsViewModel administratorsViewModel = new AdministratorsViewModel(application, logger);
                    AdministratorsView administratorsView = new AdministratorsView() { DataContext = administratorsViewModel };
                    application.Content = administratorsView;
                    administratorsView.SetDefaultFocus();
                });
            }
        }

        /// <summary>
        /// The async lambda runs the install pipeline. Every step that returns a Status is followed
        /// by Validate and a check of InstallState, so the first failure stops the run with its
        /// message on screen.
        /// </summary>
        public ICommand InstallCmd
        {
            get
            {
                return new RelayCommand(async o =>
                {
                    try
                    {
                        // Switching to Installing first hides the command bar and disables the
                        // options, so they can't be changed or the install started again mid-run.
                        InstallState = InstallStateEnum.Installing;
                        Busy = true;

                        Message = R.PreparingToInstallMessage;

                        IMsiProperty msiProp = application.MsiProperty;

                        // Unique work folder: the temp path plus "RENLARELInstaller_" and the
                        // first ten characters of a new GUID, which are eight hex digits, a hyphen
                        // and one more digit.
                        string tmpPath = Path.Combine(Path.GetTempPath(), "RENLARELInstaller_" + Guid.NewGuid().ToString().Substring(0, 10));
                        Directory.CreateDirectory(tmpPath);

                        string serviceAppsettingsJson = "service.appsettings.json";
                        string webAppsettingsJson = "appsettings.user.json";
                        string setupMsi = "setup.msi";

                        // These names must exist as embedded resources under the
                        // "RENLAREL.Setup.Files." prefix. ExtractFilesAsync reports failure unless
                        // all three are copied.
                        List<string> files = new List<string>() { serviceAppsettingsJson, webAppsettingsJson, setupMsi };
                        Status result = await ExtractFilesAsync(files: files, path: tmpPath);
                        Validate(result: result, onFailedMessage: string.Format(R.OnInstallFailedToExtractFiles, result.Message));
                        // Validate does not stop the method by itself. This check returns early,
                        // and the finally block still clears Busy.
                        if (InstallState == InstallStateEnum.Failed) return;

                        string setupMsiPath = Path.Combine(tmpPath, setupMsi);

                        // Writes the collected settings as one Base64 blob into the RenlarelMsi
                        // property.
                        result = await UpdateMsiPropertyAsync(msiFilePath: setupMsiPath);
                        Validate(result: result, onFailedMessage: string.Format(R.OnInstallFailedToUpdateMSIProp, "RenlarelMsi"));
                        if (InstallState == InstallStateEnum.Failed) return;

                        string propName = "ProductName";
                        // ProductName takes the service name, so the installed product is listed
                        // under that name.
                        result = await UpdateMsiPropertyAsync(msiFilePath: setupMsiPath, property: propName, value: msiProp.ServiceName);
                        Validate(result: result, onFailedMessage: string.Format(R.OnInstallFailedToUpdateMSIProp, propName));
                        if (InstallState == InstallStateEnum.Failed) return;

                        propName = "PackageCode";
                        // Windows Installer expects GUIDs in upper case inside braces, hence the
                        // ToUpper and the added braces.
                        string value = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
                        result = await UpdateMsiPropertyAsync(msiFilePath: setupMsiPath, property: propName, value: value);
                        Validate(result: result, onFailedMessage: string.Format(R.OnInstallFailedToUpdateMSIProp, propName));
                        if (InstallState == InstallStateEnum.Failed) return;

                        // A fresh ProductCode and UpgradeCode on every run mean Windows Installer
                        // treats each install as a separate product, not as an upgrade of an
                        // earlier one.
                        propName = "ProductCode";
                        value = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
                        result = await UpdateMsiPropertyAsync(msiFilePath: setupMsiPath, property: propName, value: value);
                        Validate(result: result, onFailedMessage: string.Format(R.OnInstallFailedToUpdateMSIProp, propName));
                        if (InstallState == InstallStateEnum.Failed) return;

                        propName = "UpgradeCode";
                        value = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
                        result = await UpdateMsiPropertyAsync(msiFilePath: setupMsiPath, property: propName, value: value);
                        Validate(result: result, onFailedMessage: string.Format(R.OnInstallFailedToUpdateMSIProp, propName));
                        if (InstallState == InstallStateEnum.Failed) return;

                        value = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
                        // Writes a new GUID into the summary information's revision number, which
                        // Windows Installer uses as the package code.
                        result = await UpdateRevisionNumberAsync(msiFilePath: setupMsiPath, value: value);
                        Validate(result: result, onFailedMessage: string.Format(R.OnInstallFailedToUpdateMSIProp, propName));
                        if (InstallState == InstallStateEnum.Failed) return;

                        propName = "BaseInstallDirId";
                        // BaseInstallDirId receives the install path chosen in the wizard.
                        value = msiProp.InstallPath;
                        result = await UpdateMsiPropertyAsync(msiFilePath: setupMsiPath, property: propName, value: value);
                        Validate(result: result, onFailedMessage: string.Format(R.OnInstallFailedToUpdateMSIProp, propName));
                        if (InstallState == InstallStateEnum.Failed) return;

                        string programDataPath = msiProp.ProgramDataPath;
                        // Skipped when the user agreed to delete the configuration folder or when
                        // the folder doesn't exist. Otherwise the existing data is kept beside the
                        // new install.
                        if (!msiProp.IsAgreedToDeleteConfigurationPath && Directory.Exists(programDataPath))
                        {
                            // Rename the programDataPath to append _old or delete the existing _old before the rename.
                            var newDirectoryName = programDataPath + "_old";
                            // Directory.Move throws if the destination already exists, so an
                            // earlier _old copy is removed first, and only one backup is kept.
                            if (Directory.Exists(newDirectoryName))
                            {
                                Directory.Delete(newDirectoryName, recursive: true);
                            }
                            Directory.Move(sourceDirName: programDataPath, destDirName: newDirectoryName);
                        }

                        // The two config templates are rewritten and stored as MSI properties,
                        // with URL reservations made in between. Each Status is checked before
                        // moving on.
                        result = await UpdateWebConfigAsync(tmpPath: tmpPath, webAppsettingsJson: webAppsettingsJson, setupMsiPath: setupMsiPath);
                        Validate(result: result);
                        if (InstallState == InstallStateEnum.Failed) return;

                        result = await SetURLReservations();
                        Validate(result: result);
                        if (InstallState == InstallStateEnum.Failed) return;

                        result = await UpdateServiceConfigAsync(tmpPath: tmpPath, serviceAppsettingsJson: serviceAppsettingsJson, setupMsiPath: setupMsiPath);
                        Validate(result: result);
                        if (InstallState == InstallStateEnum.Failed) return;

                        // Shown while msiexec runs.
                        Message = R.InstallingMessage;

                        string logFileName = "install.log";
                        // Runs a quiet install that logs to install.log. The failure branch below
                        // looks for that log in tmpPath, the folder handed to CmdTask.
                        string arguments = " /i \"" + setupMsiPath + "\" /quiet /liwearucmo " + logFileName;

                        using (CmdTask cmdTask = new CmdTask("msiexec", arguments, tmpPath))
                        {
                            result = await cmdTask.ExecuteAsync(logger);
                        }

                        // A failed CmdTask result marks the run Failed with InstallFailedMessage.
                        // Otherwise InstallSuccessMessage replaces the installing text.
                        Validate(result, R.InstallFailedMessage, R.InstallSuccessMessage);

                        if (InstallState == InstallStateEnum.Failed)
                        {
                            var currentDir = Directory.GetCurrentDirectory();
                            var targetPath = Path.Combine(currentDir, logFileName);
                            try
                            {
                                // Copies the log to the current directory, overwriting any earlier
                                // copy, and appends its path to the failure text. A failed copy is
                                // ignored, so the failure message is still shown.
                                File.Copy(sourceFileName: Path.Combine(tmpPath, logFileName), destFileName: targetPath, overwrite: true);
                                Message += string.Format(R.PathToLogFileMessage, targetPath);
                            }
                            catch { }
                        }

                        if (InstallState != InstallStateEnum.Failed)
                        {
                            // Shortcut creation and the download only happen after msiexec
                            // succeeded. An exception in either goes to the catch below and marks
                            // the run Failed even though the product is already installed.
                            if (CreateShortcut)
                            {
                                CreateShortcutOnDesktop();
                            }

                            if (InstallPentaho)
                            {
                                Message = R.DownloadingPentahoMessage;
                                // Switching off indeterminate mode lets the bar show ProgressValue
                                // as a percentage.
                                IsIndeterminate = false;

                                // Progress divides by this fixed expected size, not by a length
                                // reported by the server.
                                int totalByteSize = 2009088;  // Actual size: 2,009,088 byte
                                long totalWriteBytes = 0;
                                int read = 0;
                                using (HttpClient httpclient = new HttpClient())
                                {
                                    string pentahoUrl = application.Options["PentahoSetupUrl"];
                                    string fileName = Path.GetFileName(pentahoUrl);
                                    string fullFileName = Path.Combine(path1: tmpPath, fileName);
                                    // The download is copied in chunks of 102,400 bytes.
                                    int bufferSize = 1024 * 100;
                                    byte[] buffer = new byte[bufferSize];

                                    using (var netStream = await httpclient.GetStreamAsync(pentahoUrl))
                                    using (var fileStream = new FileStream(fullFileName, FileMode.OpenOrCreate, FileAccess.Write))
                                    {
                                        do
                                        {
                                            read = await netStream.ReadAsync(buffer, 0, bufferSize);

                                            if (read > 0)
                                            {
                                                await fileStream.WriteAsync(buffer, 0, read);
                                                totalWriteBytes += read;
                                                // Integer percentage of bytes written. After
                                                // 1,004,544 bytes the value is 100 * 1,004,544 /
                                                // 2,009,088 = 50. The long division drops any
                                                // fraction before the value reaches the double
                                                // property.
                                                ProgressValue = (100 * totalWriteBytes) / (long)totalByteSize;
                                            }
                                        }
                                        while (read > 0);
                                    }

                                    // The bar is set to full once the stream ends, whatever the
                                    // last chunk gave.
                                    ProgressValue = 100;
                                    Message = R.InstallingPentahoMessage;
                                    // A short await comes before Process.Start. WaitForExit then
                                    // blocks this thread until the downloaded setup exits.
                                    await Task.Delay(100);

                                    // Runs the downloaded file from the work folder and waits for
                                    // it, so the folder is deleted only after that setup has
                                    // finished.
                                    Process process = Process.Start(fullFileName);
                                    process.WaitForExit();

                                    Message = R.InstallSuccessMessage;
                                }
                            }

                            // Finished is set only on this path, and it shows the Quit button.
                            InstallState = InstallStateEnum.Finished;
                        }

                        // Removes the work folder with the extracted MSI, the templates, the log
                        // and any download.
                        Directory.Delete(path: tmpPath, recursive: true);
                    }
                    catch (Exception e)
                    {
                        // Any exception from a step without its own handling ends up here, with
                        // the exception serialized to JSON in the message. Examples are reading a
                        // template, moving folders or the download.
                        Message = string.Format(R.ExceptionOnInstall, e.ToJson());
                        InstallState = InstallStateEnum.Failed;
                    }
                    finally
                    {
                        // Runs on every exit, including the early returns after a failed Validate.
                        Busy = false;
                    }
                });
            }
        }

        /// <summary>
        /// When the option is ticked and the install did not fail, this opens the app URL with the
        /// shell's default handler. That URL is derived by ParseRENLARELAppUrl from the first
        /// configured URL. The command then closes the installer.
        /// </summary>
        public ICommand QuitCmd
        {
            get
            {
                return new RelayCommand(o =>
                {
                    if (OpenAppOnExit && InstallState != InstallStateEnum.Failed)
                    {
                        Uri renlarelUrl = RENLAREL.Core.Utils.Utils.ParseRENLARELAppUrl(application.MsiProperty.Urls.First());
                        Process.Start(new ProcessStartInfo(renlarelUrl.AbsoluteUri) { UseShellExecute = true });
                    }

                    application.Close();
                });
            }
        }



        /// <summary>
        /// Raising change notification lets bindings to members of R refresh when the whole
        /// resource object is replaced.
        /// </summary>
        public Resource R
        {
            get => r;
            set
            {
                r = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Drops the references to the application and logger before the base cleanup runs.
        /// </summary>
        public override void Dispose()
        {
            application = null;
            logger = null;
            base.Dispose();
        }

        /// <summary>
        /// Stores the dependencies, loads the texts and pushes this page's title and subtitle to
        /// the application. It must run before R is read anywhere.
        /// </summary>
        private void Initialize(IApplication application, ILogger logger)
        {
            this.application = application;
            this.logger = logger;

            R = application.Language.GetDeserializeJson<Resource>(key: "InstallViewModel");

            application.Title = R.Title;
            application.Subtitle = R.Subtitle;

            // In the designer, sample values make the message and the busy state visible at design
            // time.
            if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                Message = "Message";
                Busy = true;
            }
        }

        /// <summary>
        /// Copies each requested file from the main assembly's embedded resources into path. A
        /// resource matches only when its name equals "RENLAREL.Setup.Files." plus the file name
        /// exactly.
        /// </summary>
        private async Task<Status> ExtractFilesAsync(List<string> files, string path)
        {
            Assembly assembly = application.MainAssembly;

            List<string> extractedFiles = new List<string>();
            Status result = new Status();
            int count = 0;

            const string prefix = "RENLAREL.Setup.Files.";
            foreach (var item in assembly.GetManifestResourceNames())
            {
                foreach (var file in files)
                {
                    // The break stops comparing this resource against the other names once it has
                    // been written, and the outer loop moves on to the next resource.
                    if (item.Equals(prefix + file))
                    {
                        try
                        {
                            using (Stream inStream = assembly.GetManifestResourceStream(item))
                            using (Stream outStream = File.Create(Path.Combine(path, file)))
                            {
                                await inStream.CopyToAsync(outStream);
                            }

                            extractedFiles.Add(file);
                            count++;
                            break;
                        }
                        catch (Exception e)
                        {
                            // An exception records a message but the loops keep going, so the
                            // other files are still tried.
                            result = new Status("Failed to extract file: " + file + ", exception: " + e.ToJson());
                        }
                    }
                }
            }

            // Success needs one extracted entry per requested name. For example, if setup.msi is
            // not embedded, 2 of 3 are found and this message becomes the result, replacing any
            // earlier exception message too.
            if (extractedFiles.Count != files.Count)
            {
                result = new Status("Not all files extracted");
            }

            return result;
        }

        /// <summary>
        /// Serializes the collected settings as "Name:value" lines, one per setting, with list
        /// values joined by commas, such as "Administrators:a,b". The UTF-8 text is Base64-encoded
        /// and stored in the RenlarelMsi property.
        /// </summary>
        private async Task<Status> UpdateMsiPropertyAsync(string msiFilePath)
        {
            StringBuilder sb = new StringBuilder();
            var prop = application.MsiProperty;

            sb.AppendLine($"{nameof(prop.ApplicationName)}:{prop.ApplicationName}");
            sb.AppendLine($"{nameof(prop.ServiceName)}:{prop.ServiceName}");
            // The service account fields are flattened into separate keys made of nameof plus a
            // suffix, such as ServiceAccountUsername.
            sb.AppendLine($"{nameof(prop.ServiceAccount)}DomainName:{prop.ServiceAccount.DomainName}");
            sb.AppendLine($"{nameof(prop.ServiceAccount)}Username:{prop.ServiceAccount.Username}");
            sb.AppendLine($"{nameof(prop.ServiceAccount)}Password:{prop.ServiceAccount.Password}");
            sb.AppendLine($"{nameof(prop.ServiceAccount)}Type:{prop.ServiceAccount.Type}");
            sb.AppendLine($"{nameof(prop.LicenseKey)}:{prop.LicenseKey}");
            sb.AppendLine($"{nameof(prop.LicenseFilePath)}:{prop.LicenseFilePath}");
            sb.AppendLine($"{nameof(prop.LicenseFetchType)}:{prop.LicenseFetchType}");
            sb.AppendLine($"{nameof(prop.ProgramDataPath)}:{prop.ProgramDataPath}");
            sb.AppendLine($"{nameof(prop.Urls)}:{string.Join(',', prop.Urls.Select(uri => uri.AbsoluteUri))}");
            sb.AppendLine($"{nameof(prop.Administrators)}:{string.Join(',', prop.Administrators)}");

            var propsAsString = sb.ToString();

            string dataAsBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(sb.ToString()));

            return await UpdateMsiPropertyAsync(msiFilePath: msiFilePath, property: "RenlarelMsi", value: dataAsBase64);
        }

        /// <summary>
        /// Runs on the thread pool so the UI stays responsive. It opens the MSI in Direct mode and
        /// runs a parameterized UPDATE on the Property table.
        /// </summary>
        private Task<Status> UpdateMsiPropertyAsync(string msiFilePath, string property, string value)
        {
            return Task.Run(() =>
            {
                Status result = new Status();
                try
                {
                    using (var database = new Database(msiFilePath, DatabaseOpenMode.Direct))
                    {
                        // Only rows already present in Property are changed. This statement does
                        // not add a property that is missing from the MSI.
                        var view = database.OpenView("UPDATE `Property` set `Value`=? WHERE `Property`=? ");
                        using (var record = new Record(2))
                        {
                            // Record fields are 1-based and fill the ? markers in order: field 1
                            // is the new Value and field 2 is the Property key.
                            record[1] = value;
                            record[2] = property;
                            view.Execute(record);
                        }
                        view.Close();
                    }
                }
                catch (Exception e)
                {
                    // Failures come back as a failed Status instead of an exception, and the
                    // message names the property and the file.
                    result = new Status($"Failed to update MSI property: {property}, File: {msiFilePath} with exception: {e.ToJson()}");
                }
                return result;
            });
        }

        /// <summary>
        /// Writes to the MSI's summary information stream rather than the Property table. Persist
        /// saves the change to the file.
        /// </summary>
        private Task<Status> UpdateRevisionNumberAsync(string msiFilePath, string value)
        {
            return Task.Run(() =>
            {
                Status result = new Status();
                try
                {
                    using (var si = new SummaryInfo(msiFilePath, enableWrite: true))
                    {
                        si.LastSavedBy = "RENLAREL.Setup installer";
                        si.RevisionNumber = value;
                        si.Persist();
                        si.Close();
                    }
                }
                catch (Exception e)
                {
                    result = new Status("Failed to update MSI revision number, File: " + msiFilePath + " with exception: " + e.ToJson());
                }
                return result;
            });
        }

        /// <summary>
        /// Inserts a new Property row. Unlike the UPDATE above, the column order here makes field 1
        /// the key and field 2 the value.
        /// </summary>
        private Task<Status> CreateMsiProperty(string msiFilePath, string property, string value)
        {
            return Task.Run(() =>
            {
                Status result = new Status();
                try
                {
                    using (Database database = new Database(msiFilePath, DatabaseOpenMode.Direct))
                    {
                        using (var view = database.OpenView("INSERT INTO `Property` (`Property`, `Value`) VALUES (?, ?)"))
                        {
                            using (var record = new Record(2)) // 2 is the number of fields on the record.
                            {
                                record[1] = property;
                                record[2] = value;
                                view.Execute(record);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    result = new Status($"Failed to update MSI property: {property}, File: {msiFilePath} with exception: {e.ToJson()}");
                }
                return result;
            });
        }

        /// <summary>
        /// On failure, sets Failed and shows onFailedMessage, or the Status's own message when none
        /// is given. On success, it changes Message only when onSuccessMessage is non-empty.
        /// </summary>
        private void Validate(Status result, string onFailedMessage = "", string onSuccessMessage = "")
        {
            if (!result.Success)
            {
                InstallState = InstallStateEnum.Failed;
                Message = string.IsNullOrEmpty(onFailedMessage) ? result.Message : onFailedMessage;
            }
            else if (!string.IsNullOrEmpty(onSuccessMessage)) Message = onSuccessMessage;
        }

        /// <summary>
        /// Rewrites the service JSON template line by line and stores the result, Base64-encoded,
        /// in the ServiceAppconfigJson property.
        /// </summary>
        private async Task<Status> UpdateServiceConfigAsync(string tmpPath, string serviceAppsettingsJson, string setupMsiPath)
        {
            Status result = new Status();
            // Update RENLARELService config
            string propName = "ServiceAppconfigJson";
            string filePath = Path.Combine(tmpPath, serviceAppsettingsJson);
            StringBuilder outSb = new StringBuilder();
            using (StreamReader file = new StreamReader(filePath))
            {
                string line;
                while ((line = file.ReadLine()) != null)
                {
                    // Matching is on the quoted key, ignoring case, so a "ServiceName" line does
                    // not match "Name": a letter, not a quote, comes before Name. The whole line
                    // is replaced and ends with a comma, so each key must sit alone on its line
                    // and not be the last member of its object.
                    if (line.Contains("\"Name\"", StringComparison.OrdinalIgnoreCase))
                        outSb.AppendLine($"\"Name\": \"{application.MsiProperty.ServiceName}\",");
                    else if (line.Contains("\"Urls\"", StringComparison.OrdinalIgnoreCase))
                        outSb.AppendLine($"\"Urls\": [{GetAsJsonStringArray(application.MsiProperty.Urls.Select(x => x.AbsoluteUri).ToList())}],");
                    else if (line.Contains("\"CertificateThumbprint\"", StringComparison.OrdinalIgnoreCase))
                        outSb.AppendLine($"\"CertificateThumbprint\": \"{application.MsiProperty.CertificateThumbprint}\",");
                    else
                        outSb.AppendLine(line);
                }
            }
            // Errors reading the template throw and are caught by InstallCmd. Only a failed
            // property write is turned into a Status here.
            string value = Convert.ToBase64String(Encoding.UTF8.GetBytes(outSb.ToString()));
            result = await UpdateMsiPropertyAsync(setupMsiPath, propName, value);
            // The detailed Status from the MSI write is replaced with the localized message naming
            // the property.
            if (!result.Success)
                result = new Status(string.Format(R.OnInstallFailedToUpdateMSIProp, propName));
            return result;
        }

        /// <summary>
        /// Applies the same line-by-line rewrite to the web settings template and stores it as
        /// WebAppconfigJson. Both DomainName and Urls get the app URL derived from the first
        /// configured URL.
        /// </summary>
        private async Task<Status> UpdateWebConfigAsync(string tmpPath, string webAppsettingsJson, string setupMsiPath)
        {
            IMsiProperty msiProp = application.MsiProperty;
            Uri renlarelUrl = RENLAREL.Core.Utils.Utils.ParseRENLARELAppUrl(msiProp.Urls.First());
            // Backslashes are doubled so the path stays valid inside a JSON string: C:\Data\App
            // becomes C:\\Data\\App.
            string programDataPath = msiProp.ProgramDataPath.Replace("\\", "\\\\");
            string propName = "WebAppconfigJson";
            string filePath = Path.Combine(tmpPath, webAppsettingsJson);
            StringBuilder outSb = new StringBuilder();
            using (StreamReader file = new StreamReader(filePath))
            {
                string line;
                while ((line = file.ReadLine()) != null)
                {
                    // The first matching key in this chain wins, and a key matches anywhere in the
                    // line. A line holding two of these keys is therefore handled as the earlier
                    // one.
                    if (line.Contains("\"ServiceName\"", StringComparison.OrdinalIgnoreCase))
                        outSb.AppendLine($"\"ServiceName\": \"{msiProp.ServiceName}\",");
                    else if (line.Contains("\"DomainName\"", StringComparison.OrdinalIgnoreCase))
                        outSb.AppendLine($"\"DomainName\": \"{renlarelUrl.AbsoluteUri}\",");
                    else if (line.Contains("\"ProgramDataPath\"", StringComparison.OrdinalIgnoreCase))
                        outSb.AppendLine($"\"ProgramDataPath\": \"{programDataPath}\",");
                    else if (line.Contains("\"Title\"", StringComparison.OrdinalIgnoreCase))
                        outSb.AppendLine($"\"Title\": \"{msiProp.ApplicationName}\",");
                    else if (line.Contains("\"Urls\"", StringComparison.OrdinalIgnoreCase))
                        outSb.AppendLine($"\"Urls\": \"{renlarelUrl.AbsoluteUri}\",");
                    else if (line.Contains("\"Administrators\"", StringComparison.OrdinalIgnoreCase))
                        outSb.AppendLine($"\"Administrators\": [{GetAsJsonStringArray(msiProp.Administrators)}],");
                    else if (line.Contains("\"LicenseKey\"", StringComparison.OrdinalIgnoreCase))
                        outSb.AppendLine($"\"LicenseKey\": \"{msiProp.LicenseKey}\",");
                    else
                        outSb.AppendLine(line);
                }
            }
            string value = Convert.ToBase64String(Encoding.UTF8.GetBytes(outSb.ToString()));
            Status result = await UpdateMsiPropertyAsync(setupMsiPath, propName, value);
            if (!result.Success)
                result = new Status(string.Format(R.OnInstallFailedToUpdateMSIProp, propName));
            return result;
        }

        /// <summary>
        /// Reserves the first configured URL for the service account through NetshHelper and passes
        /// the certificate thumbprint. Any exception becomes a failed Status.
        /// </summary>
        private async Task<Status> SetURLReservations()
        {
            IMsiProperty msiProp = application.MsiProperty;
            Status result = new Status();
            try
            {
                await NetshHelper.SetURLReservations(renlarelUrl: msiProp.Urls.First(), username: msiProp.ServiceAccount.Username, sslCertificateThumbprint: msiProp.CertificateThumbprint);
            }
            catch (Exception e)
            {
                result = new Status("Failed to update Set URL Reservations with exception: " + e.ToJson());
            }

            return result;
        }

        /// <summary>
        /// Builds the inside of a JSON array, quoting each item with a comma between items, so a
        /// and b give "a","b". An empty list gives an empty string, so the caller writes [].
        /// </summary>
        private string GetAsJsonStringArray(List<string> array)
        {
            var sb = new StringBuilder();
            int total = array.Count;
            int i = 1;
            foreach (var item in array)
            {
                sb.Append($"\"{item}\"");
                if (i < total)
                    sb.Append(",");
                i++;
            }
            return sb.ToString().Replace("\\", "\\\\"); ;
        }

        /// <summary>
        /// Writes a .lnk on the current user's desktop that starts the browser found by
        /// GetPathToDefaultBrowserExe with the first URL as its argument. For ApplicationName Foo
        /// and ServiceName Bar the file is "Foo (Bar).lnk". If no browser executable is found,
        /// nothing is saved.
        /// </summary>
        private void CreateShortcutOnDesktop()
        {
            IShellLink link = (IShellLink)new ShellLink();

            // setup shortcut information
            IMsiProperty msiProp = application.MsiProperty;
            string linkName = msiProp.ApplicationName + " (" + msiProp.ServiceName + ")";
            link.SetDescription(linkName);

            string defaultBrowser = GetPathToDefaultBrowserExe();

            if (!string.IsNullOrEmpty(defaultBrowser) && File.Exists(defaultBrowser))
            {
                link.SetPath(defaultBrowser);
                link.SetArguments(msiProp.Urls[0].ToString());

                // icon
                string iconFile = Path.Combine(path1: msiProp.InstallPath, path2: @"web\wwwroot\OCTUI\assets\brand", path3: "favicon.ico");
                // The icon points at a favicon inside the installed web files under the install
                // path, with icon index 0.
                link.SetIconLocation(iconFile, 0);

                // save it
                IPersistFile file = (IPersistFile)link;
                // Saving through the link's IPersistFile interface is what writes the shortcut
                // file to disk.
                string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                file.Save(Path.Combine(desktopPath, linkName + ".lnk"), false);
            }
        }

        /// <summary>
        /// Resolves the executable of the user's http handler. It starts from a fixed browser path
        /// if that file exists, else an empty string, then reads the UserChoice ProgId and that
        /// ProgId's open command in HKCR. Any missing key or value returns the starting fallback.
        /// </summary>
        private string GetPathToDefaultBrowserExe()
        {
            string defaultBrowserExe = @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe";
            if (!System.IO.File.Exists(defaultBrowserExe))
            {
                defaultBrowserExe = "";
            }

            string progId;
            string path;

            using (RegistryKey userChoiceKey =
               Registry.CurrentUser.OpenSubKey(
               @"Software\Microsoft\Windows\Shell" +
               @"\Associations\UrlAssociations\http\UserChoice"))
            {
                if (userChoiceKey == null)
                {
                    return defaultBrowserExe;
                }

                object progIdValue =
                   userChoiceKey.GetValue("Progid");
                if (progIdValue == null)
                {
                    return defaultBrowserExe;
                }
                progId = progIdValue.ToString();
            }

            path = progId + @"\shell\open\command";
            using (RegistryKey pathKey = Registry.ClassesRoot.OpenSubKey(path))
            {
                if (pathKey == null)
                {
                    return defaultBrowserExe;
                }

                // Trim parameters.
                try
                {
                    // Lowercases the command and drops the quotes, then cuts after the last
                    // ".exe". A command "C:\B\b.exe" --x %1 becomes c:\b\b.exe --x %1 and then
                    // c:\b\b.exe. A missing default value throws here, and the empty catch leaves
                    // the fallback in place.
                    path = pathKey.GetValue(null).ToString().ToLower().Replace(@"""", "");
                    if (!path.EndsWith(".exe"))
                    {
                        defaultBrowserExe = path.Substring(0, path.LastIndexOf(".exe", StringComparison.Ordinal) + 4);
                    }
                    else
                    {
                        defaultBrowserExe = path;
                    }
                }
                catch
                {
                }
            }
            return defaultBrowserExe;
        }
    }
}
