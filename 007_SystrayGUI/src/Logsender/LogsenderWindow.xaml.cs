using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using NLog;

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
            txtMessage.Text = logFiles.Length + " log files in " + LogFolder + ". Save them as a ZIP file and send it to "
                + Branding.Company + ".";
            btnSave.IsEnabled = logFiles.Length > 0;
        }

        /// <summary>
        /// The files are read with shared access, since the service keeps writing them.
        /// </summary>
        private void BtnSave_Click(object sender, RoutedEventArgs e) {
            var saveDialog = new SaveFileDialog {
                Filter = "ZIP files (*.zip)|*.zip",
                FileName = Branding.ProductName + " logs " + DateTime.Now.ToString("yyyy-MM-dd") + ".zip"
            };
            if (saveDialog.ShowDialog(this) != true) {
                return;
            }

            try {
                using (var zip = ZipFile.Open(saveDialog.FileName, ZipArchiveMode.Create)) {
                    foreach (var file in logFiles) {
                        using (var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        using (var entry = zip.CreateEntry(Path.GetFileName(file)).Open()) {
                            source.CopyTo(entry);
                        }
                    }
                }
            } catch (Exception ex) {
                Log.Error(ex, "Could not save the log files");
                MessageBoxEx.Show(this, ex.Message, Properties.DialogResource.Error);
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
