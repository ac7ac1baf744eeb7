using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using SystrayGUI.Properties;

namespace SystrayGUI.Info {
    /// <summary>
    /// Shows the product, its version, the company, the product's web page and the imprint.
    /// </summary>
    public partial class InfoWindow : Window {
        public InfoWindow() {
            InitializeComponent();
            Style = Branding.WindowStyle;
            Title = Branding.ProductName;
            companyLogo.Visibility = Branding.ImpressumLogoVisibility;
            txtProduct.Text = Branding.ProductName;
            // The version comes from this assembly's version and is placed into the
            // DialogResource.Version format.
            txtVersion.Text = string.Format(DialogResource.Version, typeof(InfoWindow).Assembly.GetName().Version);
            txtCompany.Text = Branding.Company;
            txtProductUrl.Text = Branding.ProductURL;
            // Uri throws for a ProductURL that is not absolute, and then the window fails to
            // construct.
            lnkProduct.NavigateUri = new Uri(Branding.ProductURL);
            txtImpressum.Text = Branding.ImpressumText;
        }

        private void LnkProduct_RequestNavigate(object sender, RequestNavigateEventArgs e) {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) {
            Close();
        }
    }
}
