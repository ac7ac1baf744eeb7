using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using NLog;
using SystrayGUI.Properties;

namespace SystrayGUI.Logsender {
    /// <summary>
    /// Gathers the product's log files into one ZIP file that the user can send to the support.
    /// </summary>
    public partial class LogsenderWindow : Window {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The folder under the common application data that the service logs into.
        /// </summary>
        private static readonly string LogFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Branding.LogDir);

        private readonly string[] logFiles;

        public LogsenderWindow() {
            InitializeComponent();
            Style = Branding.WindowStyle;
            logFiles = Directory.Exists(LogFolder) ? Directory.GetFiles(LogFolder, "*.log") : new string[0];
            lstFiles.ItemsSource = logFiles.Select(Path.GetFileName);
            txtMessage.Text = string.Format(DialogResource.LogFilesMessage, logFiles.Length, LogFolder, Branding.Company);
            btnSave.IsEnabled = logFiles.Length > 0;
        }

        /// <summary>
        /// The files are read with shared access, since the service keeps writing them. A file the
        /// user has confirmed to overwrite is replaced.
        /// </summary>
        private void BtnSave_Click(object sender, RoutedEventArgs e) {
            var saveDialog = new SaveFileDialog {
                Filter = DialogResource.ZipFilter,
                FileName = string.Format(DialogResource.LogsFileName, Branding.ProductName, DateTime.Now)
            };
            if (saveDialog.ShowDialog(this) != true) {
                return;
            }

            try {
                using (var zip = new ZipArchive(File.Create(saveDialog.FileName), ZipArchiveMode.Create)) {
                    foreach (var file in logFiles) {
                        using (var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        using (var entry = zip.CreateEntry(Path.GetFileName(file)).Open()) {
                            source.CopyTo(entry);
                        }
                    }
                }
            } catch (Exception ex) {
                Log.Error(ex, "Could not save the log files");
                MessageBoxEx.Show(this, ex.Message, DialogResource.Error);
                return;
            }

            Process.Start("explorer.exe", "/select,\"" + saveDialog.FileName + "\"");
            Close();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) {
            Close();
        }
    }
}
