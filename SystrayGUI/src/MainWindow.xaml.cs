/*
 * Shows the BLE-connected device's name and pairing state, and lists the certificates on its smart
 * card, from which the user can delete them, install them into a store, import a p12 file, or ask
 * the BLE service to sync certificates. SetDeviceId drives the view: an empty id shows the error
 * components, while any other id is queried through BluetoothHandler, and only a successful query
 * goes on to rebuild the certificate list. Each certificate operation runs between
 * BeginSmartcardOperation and EndSmartcardOperation, which share one single-slot semaphore, so
 * card work is serialized and the certificate panel is disabled meanwhile. Blocking card, store
 * and pipe calls run in Task.Run, and results reach the UI through the dispatcher or after the
 * await. A session logon or unlock re-runs SetDeviceId with the stored id.
 */
using System;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using AmaUtils;
using SystrayGUI.Certificates;
using SystrayGUI.Ble;
using SystrayGUI.IPC;
using Microsoft.Win32;
using NLog;
using SystrayGUI.Properties;

namespace SystrayGUI {
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Last non-empty id passed to SetDeviceId; an empty id leaves it unchanged, and
        /// OnSessionSwitch reuses it.
        /// </summary>
        private string deviceId;
        private BluetoothHandler bluetoothHandler;
        /// <summary>
        /// Initial and maximum count of one, so at most one smart-card operation holds it; it is
        /// not reentrant, so a holder must release it before calling RefreshCertificatesAsync,
        /// which acquires it again.
        /// </summary>
        private SemaphoreSlim scSemaphore = new SemaphoreSlim(1, 1);

        public MainWindow() {
            InitializeComponent();
            txtHowToEnroll.Text = string.Format(MainWindowResource.HowToEnroll, Branding.ProductName);
            txtNoSmartcard.Text = string.Format(MainWindowResource.NoSmartcard, Branding.ProductName);
            mnuEntrustAma.Header = string.Format(MainWindowResource.EntrustAma, Branding.ProductName);

            DataContext = this;
            // PinConfirmationRequired marshals to the dispatcher itself, so the handler may call
            // it from a non-UI thread.
            bluetoothHandler = new BluetoothHandler(PinConfirmationRequired);
            SetDeviceId(""); // init with no device

            // The menu stays hidden when loading "EntrustPki" from RegistryService yields null or
            // an empty string.
            if (string.IsNullOrEmpty(new RegistryService().Load("EntrustPki"))) {
                menu.Visibility = Visibility.Hidden;
            }

            // SystemEvents is static and would keep this window referenced; Window_Closed removes
            // the handler again.
            SystemEvents.SessionSwitch += OnSessionSwitch;
        }

        /// <summary>
        /// Mirrors list selection onto each control's Selected flag; the bulk buttons appear only
        /// when two or more items are selected, since a single item has its own delete and install
        /// callbacks.
        /// </summary>
        private void CertList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
            foreach (var cc in e.AddedItems) ((CertificateControl) cc).Selected = true;
            foreach (var cc in e.RemovedItems) ((CertificateControl) cc).Selected = false;

            btnDeleteSelected.Visibility = CertList.SelectedItems.Count > 1
                ? Visibility.Visible
                : Visibility.Collapsed;
            btnInstallSelected.Visibility = btnDeleteSelected.Visibility;
        }

        /// <summary>
        /// async void, so callers cannot await it or observe its exceptions; the empty-id branch
        /// returns before any await.
        /// </summary>
        public async void SetDeviceId(string deviceId) {
            Log.Debug("deviceId set to " + deviceId);
            if (string.IsNullOrEmpty(deviceId)) {
                SetErrorComponentVisibility(true);
                return;
            }

            this.deviceId = deviceId;
            SetErrorComponentVisibility(false);

            if (await UpdateDeviceInfoAsync()) {
                // Only get certificates from card if device is authorized via BLE
                // (else pin stuff will go wrong as ble poll causes "insert card" messages)
                await RefreshCertificatesAsync();
            }
        }

        /// <summary>
        /// Clears the name and both FIDO2 controls first so nothing from the previous query shows
        /// while awaiting; a paired device shows the enabled panel and hides the enable button, an
        /// unpaired one the reverse.
        /// </summary>
        private async Task<bool> UpdateDeviceInfoAsync() {
            txtDeviceName.Text = "";
            pnlFido2Enabled.Visibility = Visibility.Hidden;
            btnEnableFido2.Visibility = Visibility.Hidden;
            if (!await bluetoothHandler.GetDeviceInfoAsync(deviceId)) {
                SetErrorComponentVisibility(true);
                return false;
            }

            var dName = bluetoothHandler.GetDeviceName();
            var isDevPaired = bluetoothHandler.IsPaired();
            if (string.IsNullOrEmpty(dName)) {
                dName = MainWindowResource.ResourceManager.GetString("UnknownDevice");
            }

            txtDeviceName.Text = dName;
            pnlFido2Enabled.Visibility = isDevPaired ? Visibility.Visible : Visibility.Hidden;
            btnEnableFido2.Visibility = isDevPaired ? Visibility.Hidden : Visibility.Visible;
            return true;
        }

        /// <summary>
        /// Holds the semaphore for the whole rebuild; enumeration runs on a worker thread, so each
        /// found certificate is added through Dispatcher.Invoke, and a false result switches to the
        /// no-smartcard error view.
        /// </summary>
        private async Task RefreshCertificatesAsync() {
            Log.Debug("Refreshing Certificates...");
            await BeginSmartcardOperation();
            Action<CertificateInfo> addCertificateControl = (certInfo) => {
                Dispatcher.Invoke(() => {
                    CertList.Items.Add(new CertificateControl(certInfo, DeleteCertificate, InstallCertificate));
                    Log.Debug("Added new certificate for subject '" + certInfo.Subject + "' to list.");
                });
            };

            CertList.Items.Clear();
            if (!await Task.Run(() => { return CertificateUtils.EnumerateSmartCardCertificates(addCertificateControl); })) {
                SetErrorComponentVisibility(true, true);
            }
            EndSmartcardOperation();
            Log.Debug("Completed refreshing Certificates.");
        }

        /// <summary>
        /// noSmartcard only chooses between the two hint texts, independent of showErrorComponents;
        /// for example (false) shows the header and certificates, collapses the errors, and shows
        /// the enroll hint.
        /// </summary>
        private void SetErrorComponentVisibility(bool showErrorComponents, bool noSmartcard = false) {
            Log.Trace(string.Format("Setting error component visibility '{0}'", showErrorComponents));
            var errorVisibility = showErrorComponents ? Visibility.Visible : Visibility.Collapsed;
            var nonErrorVisibility = showErrorComponents ? Visibility.Collapsed : Visibility.Visible;
            Log.Trace(string.Format("errorVisibility is '{0}'", errorVisibility));
            Log.Trace(string.Format("nonErrorVisibility is '{0}'", nonErrorVisibility));
            ErrorHeader.Visibility = errorVisibility;
            ErrorInstructions.Visibility = errorVisibility;
            ConnectedHeader.Visibility = nonErrorVisibility;
            pnlCertificates.Visibility = nonErrorVisibility;
            txtHowToEnroll.Visibility = !noSmartcard ? Visibility.Visible : Visibility.Collapsed;
            txtNoSmartcard.Visibility = noSmartcard ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Starts at No, so the answer is true only if the user clicks Yes; Dispatcher.Invoke
        /// blocks the calling thread until the box is closed.
        /// </summary>
        private bool PinConfirmationRequired(string pin) {
            MessageBoxResult result = MessageBoxResult.No;
            Dispatcher.Invoke(() => {
                result = MessageBoxEx.Show(this, GetMessage("PinConfirmMessage") + "\n\n" + pin,
                    GetMessage("PinConfirm"), MessageBoxButton.YesNo);
            });
            return result == MessageBoxResult.Yes;
        }

        private void Impressum_MouseUp(object sender, MouseButtonEventArgs e) {
            // The sender's ToolTip must be a string, otherwise the cast throws; that string is
            // what gets started.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo((string)((FrameworkElement)sender).ToolTip));
        }

        /// <summary>
        /// Content is blurred and the overlay shown during pairing, and both are restored on either
        /// outcome; success refreshes only device info, not certificates.
        /// </summary>
        private async void BtnEnableFido2_Click(object sender, RoutedEventArgs e) {
            pnlContent.Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 5 };
            pnlPairingOverlay.Visibility = Visibility.Visible;
            if (await bluetoothHandler.PairAsync()) {
                await UpdateDeviceInfoAsync();
            } else {
                MessageBoxEx.Show(this, GetMessage("ErrorPairingUnsuccessful"), GetMessage("Error"));
            }
            pnlContent.Effect = null;
            pnlPairingOverlay.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Nothing happens unless the user confirms; a failed delete is reported with the serial
        /// number, and the list is refreshed either way.
        /// </summary>
        private async void DeleteCertificate(CertificateControl source) {
            if (MessageBoxEx.Show(this, GetMessage("ConfirmDelete", source.Certificate.SerialNumber),
                    GetMessage("ConfirmOperation"), MessageBoxButton.YesNo) == MessageBoxResult.Yes) {
                await BeginSmartcardOperation();
                try {
                    await Task.Run(() => CertificateUtils.DeleteCertificate(source.Certificate));
                } catch (Exception) {
                    MessageBoxEx.Show(this, GetMessage("ErrorDelete", source.Certificate.SerialNumber),
                        GetMessage("Error"));
                }

                // Released before refreshing because RefreshCertificatesAsync waits on the same
                // semaphore and would never get it otherwise.
                EndSmartcardOperation();
                await RefreshCertificatesAsync();
            }
        }

        private async void BtnDeleteSelected_Click(object sender, RoutedEventArgs e) {
            if (MessageBoxEx.Show(this, GetMessage("ConfirmDeleteSelected"),
                    GetMessage("ConfirmOperation"), MessageBoxButton.YesNo) == MessageBoxResult.Yes) {
                await BeginSmartcardOperation();
                // A failure on one certificate is reported and the loop moves on to the rest.
                foreach (CertificateControl selectedControl in CertList.SelectedItems) {
                    try {
                        await Task.Run(() => CertificateUtils.DeleteCertificate(selectedControl.Certificate));
                    } catch (Exception) {
                        MessageBoxEx.Show(this, GetMessage("ErrorDelete", selectedControl.Certificate.SerialNumber),
                            GetMessage("Error"));
                    }
                }

                EndSmartcardOperation();
                await RefreshCertificatesAsync();
            }
        }

        /// <summary>
        /// The result is captured through the lambda's closure; the list is not refreshed
        /// afterwards.
        /// </summary>
        private async void InstallCertificate(CertificateControl source) {
            await BeginSmartcardOperation();

            bool success = false;
            await Task.Run(() => success = StoreUtils.AddToStore(source.Certificate));
            if (!success) {
                MessageBoxEx.Show(this, GetMessage("ErrorInstall", source.Certificate.SerialNumber),
                    GetMessage("Error"));
            }

            EndSmartcardOperation();
        }

        private async void InstallSelectedCertificates(object sender, RoutedEventArgs e) {
            await BeginSmartcardOperation();

            foreach (CertificateControl selectedControl in CertList.SelectedItems) {
                bool success = false;
                await Task.Run(() => success = StoreUtils.AddToStore(selectedControl.Certificate));
                if (!success) {
                    MessageBoxEx.Show(this, GetMessage("ErrorInstall", selectedControl.Certificate.SerialNumber),
                        GetMessage("Error"));
                }
            }

            EndSmartcardOperation();
        }

        /// <summary>
        /// Waits asynchronously so the UI thread keeps running while another operation holds the
        /// card; every call needs exactly one matching EndSmartcardOperation, or later operations
        /// wait forever.
        /// </summary>
        private async Task BeginSmartcardOperation() {
            // SmartcardOperation semaphore
            await scSemaphore.WaitAsync();

            pnlCertificates.IsEnabled = false;
        }

        /// <summary>
        /// Releasing without a matching acquire exceeds the maximum count of one and throws
        /// SemaphoreFullException.
        /// </summary>
        private void EndSmartcardOperation() {
            // SmartcardOperation semaphore
            scSemaphore.Release();

            pnlCertificates.IsEnabled = true;
        }

        private void Window_Closed(object sender, EventArgs e) {
            // Deregister OnSessionSwitch events
            SystemEvents.SessionSwitch -= OnSessionSwitch;
        }

        private void OnSessionSwitch(object sender, SessionSwitchEventArgs e) {
            // Refresh device info, but only if a logon or unlock event was triggered.
            if (e.Reason == SessionSwitchReason.SessionLogon || e.Reason == SessionSwitchReason.SessionUnlock) {
                // If no non-empty id was ever set, deviceId is null and the error components are
                // shown.
                SetDeviceId(deviceId);
            }
        }

        /// <summary>
        /// Both dialogs must return true before anything touches the card; an import exception is
        /// shown with its message, and the semaphore is released before the refresh.
        /// </summary>
        private async void BtnAddCert_Click(object sender, RoutedEventArgs e) {
            var openDialog = new Microsoft.Win32.OpenFileDialog();
            openDialog.Filter = GetMessage("P12Filter");
            bool? result = openDialog.ShowDialog();

            if (result == true && !string.IsNullOrEmpty(openDialog.FileName)) {
                Log.Debug("Selected p12-file: " + openDialog.FileName);
                var fileName = openDialog.FileName;
                var passwordDialog = new PasswordDialog();
                passwordDialog.FileName = fileName;
                result = passwordDialog.ShowDialog();
                if (result == true) {
                    await BeginSmartcardOperation();

                    try {
                        await Task.Run(() => ImportUtils.Import(fileName, passwordDialog.Password));
                    } catch (Exception ex) {
                        MessageBoxEx.Show(this, GetMessage("ErrorGeneric") + "\n" + ex.Message, GetMessage("Error"));
                    }

                    EndSmartcardOperation();

                    await RefreshCertificatesAsync();
                }
            }
        }

        private void MnuEntrust_Click(object sender, RoutedEventArgs e) {
            // Which menu item was clicked picks the command; a null reply means the pipe exchange
            // failed, "ok" means success, and any other reply is shown as error text. This call
            // runs on the UI thread.
            var response = PipeClient.SendToBleService(sender == mnuEntrustSoftware ? "entrust software" : "entrust ama");
            if (response == null) {
                MessageBoxEx.Show(this, GetMessage("ErrorBleServiceCommunication"), GetMessage("Error"));
            } else if (response == "ok") {
                MessageBoxEx.Show(this, GetMessage("EntrustSettingsUpdated"), GetMessage("Information"));
            } else {
                MessageBoxEx.Show(this, GetMessage("ErrorGeneric") + "\n" + response, GetMessage("Error"));
            }
        }

        /// <summary>
        /// The progress bar replaces the button while the semaphore is held for the "forceCertSync"
        /// request; both are restored, and the list refreshed, whatever the reply.
        /// </summary>
        private async void BtnSyncCerts_Click(object sender, RoutedEventArgs e) {
            barSyncCerts.Visibility = Visibility.Visible;
            btnSyncCerts.Visibility = Visibility.Collapsed;
            await BeginSmartcardOperation();
            string response = null;
            await Task.Run(() => response = PipeClient.SendToBleService("forceCertSync"));
            if (response == null) {
                MessageBoxEx.Show(this, GetMessage("ErrorBleServiceCommunication"), GetMessage("Error"));
            } else if (response != "ok") {
                MessageBoxEx.Show(this, GetMessage("ErrorGeneric") + "\n" + response, GetMessage("Error"));
            }

            EndSmartcardOperation();
            barSyncCerts.Visibility = Visibility.Collapsed;
            btnSyncCerts.Visibility = Visibility.Visible;
            await RefreshCertificatesAsync();
        }


        /// <summary>
        /// The parameters fill the resource string's format placeholders; a missing resource gives
        /// null, and string.Format then throws ArgumentNullException.
        /// </summary>
        private String GetMessage(string resourceName, params object[] parameters) {
            return string.Format(DialogResource.ResourceManager.GetString(resourceName), parameters);
        }
    }
}
