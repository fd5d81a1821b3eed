using System.IO;

namespace Minevio.IEExtensionFramework
{
    /// <summary>
    /// The scripts embedded in the framework.
    /// </summary>
    internal static class Resources
    {
        public static string jquery
        {
            get { return Load("jquery.min.js"); }
        }

        public static string PageFramework
        {
            get { return Load("PageFramework.js"); }
        }

        // The background framework builds on the page framework's messaging
        public static string BackgroundFramework
        {
            get { return PageFramework + Load("BackgroundFramework.js"); }
        }

        private static string Load(string name)
        {
            using (var reader = new StreamReader(typeof(Resources).Assembly.GetManifestResourceStream(name)))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
