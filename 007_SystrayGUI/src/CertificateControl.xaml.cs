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
    private Stopwatch doubleClickStopwatch = new Stopwatch();

    public CertificateControl(CertificateInfo certificate, Action<CertificateControl> onDelete) {
      Certificate = certificate;
      // A null onDelete leaves Delete unset, and the remove button then does nothing.
      Delete += onDelete;
      InitializeComponent();
      DataContext = this;
    }

    public CertificateInfo Certificate { get; }
    /// <summary>
    /// The remove button shows only while the entry is selected.
    /// </summary>
    public bool Selected { set {
        if (value) {
          btnRemove.Visibility = Visibility.Visible;
        }
        else { 
          btnRemove.Visibility = Visibility.Collapsed;
        }
      } }

    private void BtnRemove_Click(object sender, RoutedEventArgs e) {
      Delete?.Invoke(this);
    }

    private void StackPanel_MouseDown(object sender, MouseButtonEventArgs e) {
      // Any mouse button counts. The 300 ms run from the last click that did not open the details,
      // since a double click returns before Restart.
      if (doubleClickStopwatch.IsRunning && doubleClickStopwatch.ElapsedMilliseconds < 300) {
        // Double Click detected
        X509Certificate2UI.DisplayCertificate(Certificate.Certificate);
        return;
      }
      doubleClickStopwatch.Restart();
    }
  }
}
