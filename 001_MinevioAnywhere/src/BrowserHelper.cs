using System;
using Microsoft.Win32;
using System.Security.Permissions;
using System.ComponentModel;
using System.Collections;
using System.Configuration.Install;
using Minevio.IEExtensionFramework;
using System.Runtime.InteropServices;

namespace Minevio.Anywhere {
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("C21F6D90-6844-484D-B0EE-309021DD83EB")]
    [ComVisible(true)]
    [Extension(ButtonText = "Minevio Anywhere",
        ButtonTooltip = "Minevio Anywhere",
        MenuText = "Minevio Anywhere",
        UpdateUrl = "http://files.example/anywhere/updates/ie_update.xml",
        GlobalPackageVersion = "2.3.3")]
    public class BrowserHelper : MinevioBHO { }

    #region Installer
    [RunInstaller(true)]
    public class ExtInstaller : Installer {
        // Override the 'Install' method.
        public override void Install(IDictionary stateSaver) {
            base.Install(stateSaver);
            // Register the BHO.
            Minevio.IEExtensionFramework.MinevioBHO.RegisterBHO(typeof(BrowserHelper));
        }
        // Override the 'Uninstall' method.
        public override void Uninstall(IDictionary savedState) {
            base.Uninstall(savedState);
            // Unregister the BHO.
            Minevio.IEExtensionFramework.MinevioBHO.UnregisterBHO(typeof(BrowserHelper));
        }
    }
    #endregion
}
