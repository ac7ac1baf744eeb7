/*
 * Shows one certificate as a list entry whose remove and install buttons raise events back to the
 * owner, which passes its handlers in through the constructor. A second mouse-down soon after the
 * first opens the system certificate viewer.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Input;
using System;
using SystrayGUI.Certificates;
namespace SystrayGUI {
  public partial class CertificateControl : UserControl {
    public event Action<CertificateControl> Delete;
    public event Action<CertificateControl> Install;
    private Stopwatch doubleClickStopwatch = new Stopwatch();

    public CertificateControl(CertificateInfo certificate, Action<CertificateControl> onDelete, Action<CertificateControl> onInstall) {
      Certificate = certificate;
      Delete += onDelete;
      Install += onInstall;
      InitializeComponent();
      // Making the control its own DataContext lets bindings in the markup resolve against its
      // properties.
      DataContext = this;
    }

    public CertificateInfo Certificate { get; }
    /// <summary>
    /// The remove and install buttons show only while the entry is selected.
    /// </summary>
    public bool Selected { set {
        if (value) {
          btnRemove.Visibility = Visibility.Visible;
        }
        else { 
          btnRemove.Visibility = Visibility.Collapsed;
        }
        btnInstall.Visibility = btnRemove.Visibility;
      } }

    private void BtnRemove_Click(object sender, RoutedEventArgs e) {
      Delete?.Invoke(this);
    }

    private void BtnInstall_Click(object sender, RoutedEventArgs e) {
      Install?.Invoke(this);
    }

    private void StackPanel_MouseDown(object sender, MouseButtonEventArgs e) {
      // A press counts as a double-click when the last restart was under 300 ms ago: press at 0 ms
      // restarts, press at 250 ms opens the viewer and returns without restarting.
      if (doubleClickStopwatch.IsRunning && doubleClickStopwatch.ElapsedMilliseconds < 300) {
        // Double Click detected
        X509Certificate2UI.DisplayCertificate(Certificate.Certificate);
        return;
      }
      doubleClickStopwatch.Restart();
    }
  }
}
