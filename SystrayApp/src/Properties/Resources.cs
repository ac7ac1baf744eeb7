using System.Drawing;

namespace SystrayApp.Properties
{
    /// <summary>
    /// The tray icons, embedded from the .ico files beside this class. Each read gives a new Icon.
    /// </summary>
    internal static class Resources
    {
        /// <summary>The icon while a device is connected.</summary>
        internal static Icon amalogo => Load("amalogo.ico");

        /// <summary>The icon while no device is connected.</summary>
        internal static Icon amalogo_gray => Load("amalogo_gray.ico");

        private static Icon Load(string fileName)
        {
            using (var stream = typeof(Resources).Assembly.GetManifestResourceStream("SystrayApp.Properties." + fileName))
            {
                return new Icon(stream);
            }
        }
    }
}
