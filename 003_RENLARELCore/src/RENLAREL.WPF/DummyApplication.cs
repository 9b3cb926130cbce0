/*
 * Minimal IApplication with fixed defaults: an English I18n, an empty MsiProperty, a logger that
 * discards everything, a Close that does nothing, and the dispatcher of the thread that creates
 * it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using RENLAREL.Core;
using RENLAREL.Core.Data;
using RENLAREL.Core.Data.Poco;
using RENLAREL.WPF.UI;
using RENLAREL.WPF.View;
using RENLAREL.WPF.ViewModel;

namespace RENLAREL.WPF
{
    public class DummyApplication : IApplication, IClose
    {
        public string Title { get; set; } = default!;
        public string? Subtitle { get; set; }
        public ContentControl? Content { get; set; }
        public Dialog? Dialog { get; set; }
        public IMsiProperty MsiProperty { get; set; } = new MsiProperty();
        /// <summary>
        /// Uses the en culture; when no en resource file exists, SetLanguage falls back to the
        /// default resources.
        /// </summary>
        public II18n Language { get; set; } = new I18n(new CultureInfo("en"), NullLogger.Instance);
        public Dispatcher Dispatcher { get; set; }
        /// <summary>
        /// Reading CancelCmd always throws NotSupportedException.
        /// </summary>
        public System.Windows.Input.ICommand CancelCmd => throw new NotSupportedException();
        public ILogger Logger => NullLogger.Instance;
        public IBusyViewModel? BusyViewModel { get; set; }
        public Assembly? MainAssembly { get; set; }
        public void Close()
        {
         }
        public Dictionary<string, string> Options { get; private set; } = new Dictionary<string, string>();

        public DummyApplication()
        {
            // Captures the dispatcher of the creating thread, so an instance built on the UI
            // thread holds the UI dispatcher.
            Dispatcher = Dispatcher.CurrentDispatcher;
        }
    }
}
