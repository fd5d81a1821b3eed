/*
 * Declares a COM-visible extension class that adds nothing to its base, plus an installer that
 * runs the standard installer steps and then passes the extension's type to MinevioBHO's register
 * or unregister call.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Minevio.IEExtensionFramework;
using System.ComponentModel;
using System.Configuration.Install;

namespace Minevio.Anywhere
{
    /// <summary>
    /// The fixed Guid gives the COM class the same identity on every install.
    /// </summary>
    [Guid("C21F6D90-6844-484D-B0EE-309021DD83EB")]
    [ClassInterface(ClassInterfaceType.None)]
    [Extension(ButtonText = "Minevio Anywhere", 
            ButtonTooltip = "Minevio Anywhere", 
            MenuText = "Minevio Anywhere", 
            UpdateUrl = "http://updates.example/anywhere/ie_update.xml",
            GlobalPackageVersion="2.3.3")]
    [ComVisible(true)]
    public class BrowserHelper : MinevioBHO
    {
        public BrowserHelper()
            : base()
        {
            
        }

    }


    /// <summary>
    /// RunInstaller(true) lets installer tools such as InstallUtil find and run this class.
    /// </summary>
    [RunInstaller(true)]
    public class ExtInstaller : Installer
    {
        public override void Install(System.Collections.IDictionary stateSaver)
        {
            base.Install(stateSaver);
            // Registration runs only if base.Install did not throw.
            MinevioBHO.RegisterBHO(typeof(BrowserHelper));
        }

        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            base.Uninstall(savedState);
            MinevioBHO.UnregisterBHO(typeof(BrowserHelper));
        }

    }
}
