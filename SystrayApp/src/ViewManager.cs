/*
 * Runs a tray icon whose menu and windows react to clicks and to text commands, with a hidden WPF
 * window whose dispatcher carries UI work and catches unhandled exceptions. HandlePipeCommand
 * sends each string that starts with "ama:" to a BLE service request or a QR code overlay action,
 * and treats every other string as a device id. The device id sets the icon's colour, is pushed
 * into an open main window, and is handed to each newly created one. The main window and the
 * overlay are each held in one field that their Closed handlers reset to null, so the next request
 * creates a fresh instance.
 */
using NLog;
using SystrayGUI.IPC;
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Forms;
using SystrayGUI.Info;
using SystrayGUI.Logsender;
using static SystrayApp.Properties.strings;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using ToolStripMenuItem = System.Windows.Forms.ToolStripMenuItem;
using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Forms.Application;
using SystrayGUI;
using SystrayGUI.QRCode;
using System.Windows.Forms.Integration;
using System.Windows.Threading;

namespace SystrayApp
{
    class ViewManager : IDisposable
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created inside appContainer, so disposing the container also disposes the icon.
        /// </summary>
        private readonly System.Windows.Forms.NotifyIcon icon;

        /// <summary>
        /// Last device id received, or null when the service reported none; a newly opened main
        /// window starts from this value.
        /// </summary>
        private string deviceId;

        private ToolStripMenuItem infoMenuItem;
        private ToolStripMenuItem logsenderMenuItem;

        private System.ComponentModel.Container appContainer;
        /// <summary>
        /// Never shown; used only for its Dispatcher, which belongs to the thread that constructed
        /// this object.
        /// </summary>
        private global::System.Windows.Window hiddenWindow;

        private MainWindow mainWindow;
        private QRCodeOverlay qrCodeOverlay;

        public ViewManager()
        {
            // The container must exist before the icon, because the icon registers itself in it.
            appContainer = new System.ComponentModel.Container();

            //initialize main icon
            icon = new System.Windows.Forms.NotifyIcon(appContainer)
            {
                ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(),
                Icon = Properties.Resources.amalogo,
                Text = Application.ProductName,
                Visible = true
            };
            // The menu starts empty and is filled on its first opening.
            icon.ContextMenuStrip.Opening += new System.ComponentModel.CancelEventHandler(ContextMenuStrip_Opening);
            icon.MouseUp += new System.Windows.Forms.MouseEventHandler(Icon_MouseUp);

            //initialize hidden window
            hiddenWindow = new System.Windows.Window();
            hiddenWindow.Hide();
            // Exceptions that reach this dispatcher go to the handler below instead of ending the
            // application.
            hiddenWindow.Dispatcher.UnhandledException += Dispatcher_UnhandledException;
        }

        /// <summary>
        /// Logs the exception, shows the localized prefix followed by the message and exception
        /// type name, then sets Handled so the dispatcher keeps running.
        /// </summary>
        private void Dispatcher_UnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Log.Error(e.Exception, "Unhandled exception");

            MessageBox.Show(UnhandledException + "\n\n" + e.Exception.Message + " (" + e.Exception.GetType().Name + ")", Error);
            e.Handled = true;
        }

        /// <summary>
        /// Stores the id, recolours the icon and updates an open main window; an empty string is
        /// stored as is but still gives the gray icon.
        /// </summary>
        public void OnDeviceIdReceived(string deviceId)
        {
            Log.Debug("Received deviceId " + deviceId);
            // The service writes the text "null" when there is no device.
            if (deviceId == "null")
            {
                deviceId = null;
            }
            this.deviceId = deviceId;

            //change icon to gray if there's no device id
            icon.Icon = string.IsNullOrEmpty(deviceId) || deviceId == "null"
                ? Properties.Resources.amalogo_gray
                : Properties.Resources.amalogo;

            //update QR code if main window is open
            // Closing the window on the UI thread resets the field at any time, so it is read once
            // here and again on the UI thread.
            var window = mainWindow;
            if (window != null)
            {
                // Invoke is synchronous, so the caller waits until the UI thread has applied the
                // id.
                window.Dispatcher.Invoke(() =>
                {
                    mainWindow?.SetDeviceId(deviceId);
                });
            }
        }

        public void HandlePipeCommand(string command)
        {
            if (command.StartsWith("ama:"))
            {
                Log.Debug("got custom ama protocol link: " + command);

                if (command == "ama:scanForDevice")
                {
                    //forward
                    Log.Trace("Forwarding scan request to BLEService");
                    // Any reply other than "ok" is logged as an error and ends the command.
                    var resp = PipeClient.SendToBleService("scanForDevice");
                    if (resp != "ok")
                    {
                        Log.Error("unable to send scan request to BLEService!");
                        return;
                    }
                }
                else if (command == "ama:showQRCode")
                {
                    // Creates the overlay only when none is open, then always refreshes the QR
                    // code, so a repeated command reuses the existing window.
                    hiddenWindow.Dispatcher.Invoke(() =>
                    {
                        //show welcome stuff
                        if (qrCodeOverlay == null)
                        {
                            qrCodeOverlay = new QRCodeOverlay();
                            // Clearing the field on close makes the next show command create a new
                            // overlay.
                            qrCodeOverlay.Closed += (sndr, evnt) =>
                            {
                                qrCodeOverlay = null;
                            };
                            // Lets the WPF overlay receive keyboard input while the message loop
                            // is run by Windows Forms.
                            ElementHost.EnableModelessKeyboardInterop(qrCodeOverlay);
                            qrCodeOverlay.Show();
                        }

                        qrCodeOverlay.UpdateQRCode();
                    });
                }
                else if (command == "ama:keyExchangeSuccess")
                {
                    // Result commands act only on an open overlay; when none is open they are
                    // ignored.
                    hiddenWindow.Dispatcher.Invoke(() =>
                    {
                        qrCodeOverlay?.KeyExchangeSuccess();
                    });
                }
                else if (command == "ama:showRenewalCode")
                {
                    // Same create-or-reuse step as for showQRCode, but the overlay is switched to
                    // the key renewal code.
                    hiddenWindow.Dispatcher.Invoke(() =>
                    {
                        //show welcome stuff
                        if (qrCodeOverlay == null)
                        {
                            qrCodeOverlay = new QRCodeOverlay();
                            qrCodeOverlay.Closed += (sndr, evnt) =>
                            {
                                qrCodeOverlay = null;
                            };
                            ElementHost.EnableModelessKeyboardInterop(qrCodeOverlay);
                            qrCodeOverlay.Show();
                        }

                        qrCodeOverlay.ShowKeyRenewalCode();
                    });
                }
                else if (command == "ama:keyRenewalSuccess")
                {
                    hiddenWindow.Dispatcher.Invoke(() =>
                    {
                        qrCodeOverlay?.KeyRenewalSuccess();
                    });
                }
                else if (command == "ama:keyExchangeFailure")
                {
                    hiddenWindow.Dispatcher.Invoke(() =>
                    {
                        qrCodeOverlay?.KeyExchangeFailure();
                    });
                }
                else
                {
                    Log.Warn("unknown custom protocol link!");
                }
            }
            else
            {
                // Any text without the prefix is a device id; "null" arrives here and is turned
                // into a real null.
                OnDeviceIdReceived(command);
            }
        }

        #region IDisposable Support
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path releases anything; the container removes the tray icon, and the
        /// hidden window is closed and dropped.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                appContainer?.Dispose();
                hiddenWindow?.Close();
                hiddenWindow = null;
            }
        }
        #endregion

        private void ContextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            // Lets the menu open even though its items may only be added inside this handler.
            e.Cancel = false;

            // Builds the items once; later openings find them present and skip this block.
            if (icon.ContextMenuStrip.Items.Count == 0)
            {
                logsenderMenuItem = ToolStripMenuItemWithHandler(logsenderMenuItemText, logsenderMenuItemToolTipText, LogsenderMenuItem_Click);
                icon.ContextMenuStrip.Items.Add(logsenderMenuItem);

                // The info tooltip text is a format string filled with the product name.
                infoMenuItem = ToolStripMenuItemWithHandler(infoMenuItemText, string.Format(infoMenuItemToolTipText, Application.ProductName), InfoMenuItem_Click);
                icon.ContextMenuStrip.Items.Add(infoMenuItem);
            }
        }

        /// <summary>
        /// A null handler yields an item that does nothing on click.
        /// </summary>
        private ToolStripMenuItem ToolStripMenuItemWithHandler(string displayText, string tooltipText, EventHandler eventHandler)
        {
            var item = new ToolStripMenuItem(displayText);
            if (eventHandler != null)
            {
                item.Click += eventHandler;
            }
            item.ToolTipText = tooltipText;
            return item;
        }

        private void Icon_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // A left click opens the main window only if none is open; clicking while it is open
            // does nothing.
            if (e.Button == MouseButtons.Left)
            {
                if (mainWindow == null)
                {
                    //show main window
                    mainWindow = new MainWindow();
                    // The stored id is set before Show so the window starts with the current
                    // device.
                    mainWindow.SetDeviceId(deviceId);
                    // Clearing the field on close allows the next left click to open a new window.
                    mainWindow.Closed += (sndr, evnt) =>
                    {
                        mainWindow = null;
                    };
                    mainWindow.Show();
                }
            }
            else if (e.Button == MouseButtons.Right)
            {
                // Calls NotifyIcon's non-public ShowContextMenu through reflection so a right
                // click opens the same menu, firing the Opening handler above.
                var mi = typeof(NotifyIcon).GetMethod("ShowContextMenu", BindingFlags.Instance | BindingFlags.NonPublic);
                mi.Invoke(icon, null);
            }
        }

        private void InfoMenuItem_Click(object sender, EventArgs e)
        {
            // Each click opens a separate info window; earlier ones are not reused.
            var window = new InfoWindow();
            window.Show();
        }

        private void LogsenderMenuItem_Click(object sender, EventArgs e)
        {
            var window = new LogsenderWindow();
            // Needed for keyboard input in a WPF window opened from a Windows Forms menu.
            ElementHost.EnableModelessKeyboardInterop(window);
            window.Show();
        }
    }
}
