// Stand-in for Internet Explorer: it records its version as an installed IE does, loads the Browser Helper Objects
// registered for it through their CLSID's CodeBase and Class, gives them a tab as their site and reads typed commands.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.Win32;

namespace InternetExplorer
{
    public static class Program
    {
        private const string BrowserHelperObjects = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects";
        private static readonly Guid IID_IOleCommandTarget = new Guid("b722bccb-4e68-101b-a2bc-00aa00404770");
        private const string Commands = "navigate <url> | frame <url> | post <page or frame url> <text> | button [id] | close";

        [STAThread]
        public static int Main(string[] args)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Internet Explorer"))
            {
                key.SetValue("Version", "11.0.9600.0");
            }

            var tab = new Browser(Console.Out);
            List<object> helpers = LoadBrowserHelperObjects();
            foreach (object helper in helpers)
            {
                ((IObjectWithSite)helper).SetSite(tab);
            }
            Console.WriteLine("Loaded {0} browser helper object(s). Commands: {1}", helpers.Count, Commands);

            // Commands arrive while the UI thread pumps its messages, as IE's does
            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string input;
                while ((input = Console.ReadLine()) != null && input.Trim() != "close")
                {
                    lines.Add(input);
                }
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            while (!lines.IsCompleted)
            {
                string line;
                if (!lines.TryTake(out line, 10))
                {
                    Application.DoEvents();
                    continue;
                }
                string[] words = line.Trim().Split(new[] { ' ' }, 3);
                try
                {
                    switch (words[0])
                    {
                        case "navigate":
                            tab.Navigate(words[1]);
                            break;
                        case "frame":
                            tab.LoadFrame(words[1]);
                            break;
                        case "post":
                            tab.FindWindow(words[1]).PostMessage(words[2]);
                            break;
                        case "button":
                            // IE's toolbar button calls IOleCommandTarget.Exec on the tab's helper
                            uint buttonId = words.Length > 1 ? uint.Parse(words[1]) : 0;
                            foreach (object helper in helpers)
                            {
                                Type commandTarget = helper.GetType().GetInterfaces().FirstOrDefault(i => i.GUID == IID_IOleCommandTarget);
                                if (commandTarget != null)
                                {
                                    commandTarget.GetMethod("Exec").Invoke(helper, new object[] { IntPtr.Zero, buttonId, 0u, IntPtr.Zero, IntPtr.Zero });
                                }
                            }
                            break;
                        case "":
                            break;
                        default:
                            Console.WriteLine("Commands: " + Commands);
                            break;
                    }
                }
                catch (Exception exception)
                {
                    Console.WriteLine("Error: " + (exception.InnerException ?? exception).Message);
                }
            }

            // Closing the tab
            tab.Unload();
            foreach (object helper in helpers)
            {
                ((IObjectWithSite)helper).SetSite(null);
            }
            return 0;
        }

        private static List<object> LoadBrowserHelperObjects()
        {
            var helpers = new List<object>();
            using (RegistryKey objects = Registry.LocalMachine.OpenSubKey(BrowserHelperObjects))
            {
                foreach (string classId in objects != null ? objects.GetSubKeyNames() : new string[0])
                {
                    using (RegistryKey server = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + classId + @"\InprocServer32"))
                    {
                        if (server == null)
                        {
                            continue;
                        }
                        Assembly assembly = Assembly.LoadFrom(new Uri((string)server.GetValue("CodeBase")).LocalPath);
                        helpers.Add(assembly.CreateInstance((string)server.GetValue("Class")));
                    }
                }
            }
            return helpers;
        }
    }
}
