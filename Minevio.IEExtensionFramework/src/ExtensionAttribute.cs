using System;

namespace Minevio.IEExtensionFramework
{
    /// <summary>
    /// The extension's manifest, set on its BHO class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ExtensionAttribute : Attribute
    {
        public string ButtonText { get; set; }
        public string ButtonTooltip { get; set; }
        public string MenuText { get; set; }
        public string UpdateUrl { get; set; }
        public string GlobalPackageVersion { get; set; }
    }
}
