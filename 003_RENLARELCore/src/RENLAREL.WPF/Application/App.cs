using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using RENLAREL.Core;
using RENLAREL.Core.CustomAction;
using RENLAREL.Core.Data;
using RENLAREL.Core.Data.Poco;
using RENLAREL.Core.Extensions;
using RENLAREL.WPF.Commands;
using RENLAREL.WPF.UI;
using RENLAREL.WPF.View;
using RENLAREL.WPF.ViewModel;

namespace RENLAREL.WPF.Application
{
    /// <summary>
    /// The installer wizard (RENLAREL.Setup.exe): one window showing the pages licence agreement, application name,
    /// service account, install path, licence key, URL, administrators and install, each page leading to the next.
    /// Command line: optional name=value options (e.g. PentahoSetupUrl=..., AppInstallSize=...).
    /// </summary>
    public class App : System.Windows.Application, IApplication, INotifyPropertyChanged
    {
        private string title = string.Empty;
        private string subtitle = string.Empty;
        private ContentControl content = null;

        /// <summary>
        /// Starts the installer wizard.
        /// </summary>
        /// <param name="args">name=value options.</param>
        [STAThread]
        public static void Main(string[] args)
        {
            App app = new App(args);
            app.Run();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="App"/> class.
        /// </summary>
        /// <param name="args">name=value options.</param>
        public App(string[] args)
        {
            Logger = LoggerFactory.Create(builder => builder.AddDebug()).CreateLogger(Constants.SetupProjectName);
            Language = new I18n(CultureInfo.CurrentUICulture, Logger);
            MainAssembly = Assembly.GetExecutingAssembly();
            MsiProperty = new MsiProperty()
            {
                ApplicationName = Constants.DefaultAppName,
                ServiceName = Constants.ProjectName,
                AppVersion = MainAssembly.GetName().Version.ToString()
            };

            Options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string arg in args)
            {
                int separator = arg.IndexOf('=');
                if (separator > 0)
                    Options[arg.Substring(0, separator).TrimStart('-', '/')] = arg.Substring(separator + 1);
            }
            Options.TryAdd("AppInstallSize", Constants.DefaultAppInstallSize);

            BusyViewModel = new BusyViewModel(Language, Logger);
            Dialog = new Dialog();
            CancelCmd = new RelayCommand((o) =>
            {
                Resource r = Language.GetDeserializeJson<Resource>(nameof(App), Logger);
                if (MessageBox.Show(r.CancelQuestion, r.CancelCaption, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
                    Close();
            });
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Title
        {
            get { return title; }
            set
            {
                title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public string Subtitle
        {
            get { return subtitle; }
            set
            {
                subtitle = value;
                OnPropertyChanged(nameof(Subtitle));
            }
        }

        /// <summary>
        /// Gets or sets the page shown; the page it replaces is disposed.
        /// </summary>
        public ContentControl Content
        {
            get { return content; }
            set
            {
                IDisposable previous = content as IDisposable;
                content = value;
                OnPropertyChanged(nameof(Content));
                previous?.Dispose();
            }
        }

        public Dialog Dialog { get; }

        public IMsiProperty MsiProperty { get; }

        public II18n Language { get; }

        public ICommand CancelCmd { get; }

        public ILogger Logger { get; }

        public IBusyViewModel BusyViewModel { get; }

        public Assembly MainAssembly { get; }

        public Dictionary<string, string> Options { get; }

        public void Close()
        {
            Shutdown();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            MainWindow = new MainWindow() { DataContext = this };
            MainWindow.Show();

            LicenceAgreementViewModel vm = new LicenceAgreementViewModel(this, Logger);
            LicenceAgreementView v = new LicenceAgreementView() { DataContext = vm };
            Content = v;
            v.SetDefaultFocus();
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public class Resource
        {
            public string CancelQuestion { get; set; }
            public string CancelCaption { get; set; }
        }
    }
}
