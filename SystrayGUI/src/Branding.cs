/*
 * Holds fixed branding values as static read-only properties, plus a window style that applies a
 * font packaged inside the application's own assembly.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SystrayGUI {
  class Branding {
    public static string Company { get; } = "Zalvifen";
    public static string ProductName { get; } = "AirID VIRTUAL";
    public static string ProductURL { get; } = "http://www.product.example/";

    public static string ProgramDir { get; } = "AirID VIRTUAL";
    public static string LogDir { get; } = "AirID VIRTUAL";
    public static string RegKey { get; } = "AirID VIRTUAL";
    public static string FullReaderName { get; } = "Zalvifen AIRID_VIRTUAL_CARD_READER 0";
    public static string ImpressumText { get; } = "© zalvifen GmbH — Musterstrasse 1 — 12345 Musterstadt — Germany — www.product.example";
    /// <summary>
    /// Collapsed hides the logo and also frees its layout space, unlike Hidden.
    /// </summary>
    public static Visibility ImpressumLogoVisibility { get; } = Visibility.Collapsed;
    /// <summary>
    /// Each read builds a new Style; the pack URI points at the application's resources and the
    /// text after "#" names the font family inside the Fonts folder.
    /// </summary>
    public static Style WindowStyle {
      get {
        Uri uri = new Uri("pack://application:,,,/");
        FontFamily artegraSansFamily = new FontFamily(uri, "SystrayGUI;component/Fonts/#Artegra Sans");
        return new Style(typeof(Window)) {
          Setters =
            {
              new Setter(Control.FontFamilyProperty, artegraSansFamily)
            }
        };
      }
    }
  }
}
