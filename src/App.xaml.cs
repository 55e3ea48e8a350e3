/*
 * Writes every unhandled exception from the AppDomain, the WPF dispatcher and unobserved tasks to
 * a crash log under local application data, then shows it in a message box.
 */
using System;
using System.IO;
using System.Windows;

namespace MitaRix.PdksGateway
{
    public partial class App : Application
    {
        /// <summary>
        /// The handlers are attached before base.OnStartup raises the Startup event, so startup
        /// failures are caught too.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            // Global crash & dispatcher unhandled exception handlers for fault-tolerance
            AppDomain.CurrentDomain.UnhandledException += (s, args) =>
            {
                // ExceptionObject is not always an Exception; when the cast gives null,
                // LogAndShowException returns without logging.
                LogAndShowException(args.ExceptionObject as Exception, "AppDomain UnhandledException");
            };

            this.DispatcherUnhandledException += (s, args) =>
            {
                LogAndShowException(args.Exception, "Dispatcher UnhandledException");
                // Marking the exception handled keeps the application running instead of letting
                // the dispatcher end it.
                args.Handled = true;
            };

            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, args) =>
            {
                LogAndShowException(args.Exception, "TaskScheduler UnobservedTaskException");
                // SetObserved stops the unobserved task exception from escalating further.
                args.SetObserved();
            };

            base.OnStartup(e);
        }

        private static void LogAndShowException(Exception? ex, string source)
        {
            if (ex == null) return;
            try
            {
                string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MitaRixPdksGateway");
                Directory.CreateDirectory(logDir);
                string logPath = Path.Combine(logDir, "crash_log.txt");
                
                // GetBaseException walks InnerException to the innermost one, which usually holds
                // the real cause.
                var root = ex.GetBaseException();
                string msg = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{source}]\n" +
                             $"Root: {root.GetType().FullName}: {root.Message}\n{ex}\n----------------------------------------\n\n";
                File.AppendAllText(logPath, msg);

                // Construct detailed specific error for end-user fast troubleshooting
                string detailInfo = root.Message;
                // For XAML parse errors, the markup line and column are added to the detail text.
                if (ex is System.Windows.Markup.XamlParseException xamlEx)
                {
                    detailInfo = $"[Satır {xamlEx.LineNumber}, Sütun {xamlEx.LinePosition}]: {root.Message}";
                }

                // Any failure while logging or showing is swallowed by the empty catch, so a
                // handler never throws a second exception.
                MessageBox.Show(
                    $"PDKS Gateway çalıştırılırken bir sorun oluştu:\n\n{ex.Message}\n\nAyrıntı:\n{detailInfo}\n\nDetaylı hata günlüğü şuraya kaydedildi:\n{logPath}",
                    "CepteKampüs PDKS Gateway - Hata",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch
            {
            }
        }
    }
}
