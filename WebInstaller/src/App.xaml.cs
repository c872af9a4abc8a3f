/*
 * Prepares the process before any window appears: the current folder becomes the program folder so
 * relative paths resolve, a Debug-level log rolls daily, and the system UI culture is kept before
 * a saved language replaces it. The main window is then shown and told its text direction, and the
 * log is flushed on exit.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using Serilog;
using WebInstaller.Messages;
using WebInstaller.Properties;

namespace WebInstaller
{
    /// <summary>
    /// Starts the installer: logging, the saved language, then the main window.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Utils, Resources, Predefined and logs are looked up relative to the program's folder.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.File(Path.Combine("logs", "WebInstaller-.log"), rollingInterval: RollingInterval.Day)
                .CreateLogger();
            Log.Information("Starting WebInstaller {Version}", typeof(App).Assembly.GetName().Version);

            Globals.OriginalUICulture = CultureInfo.CurrentUICulture;
            string language = Settings.Default.Language;
            if (!string.IsNullOrEmpty(language))
            {
                WPFLocalizeExtension.Engine.LocalizeDictionary.Instance.SetCultureCommand.Execute(language);
            }

            MainWindow = new MainWindow();
            MainWindow.Show();
            // Only a saved "ar" turns the layout right-to-left; an empty setting stays
            // left-to-right.
            Messenger.Default.Send(new ChangeFlowMessage(language == "ar" ? "rtl" : "ltr"));
        }

        protected override void OnExit(ExitEventArgs e)
        {
            Log.CloseAndFlush();
            base.OnExit(e);
        }
    }
}
