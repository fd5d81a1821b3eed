// Stand-in for RegAsm.exe, the .NET Framework's assembly registration tool, for what SetupHelper runs:
// "/codebase <dll>" registers the assembly's COM-visible classes (CLSID InprocServer32 with Class and CodeBase)
// and calls their ComRegisterFunction; "/unregister <dll>" calls their ComUnregisterFunction and removes the CLSID keys.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace RegAsm
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            bool unregister = args.Contains("/unregister", StringComparer.OrdinalIgnoreCase);
            // The dll path as Windows writes it
            Assembly assembly = Assembly.LoadFrom(args.First(File.Exists).Replace('\\', Path.DirectorySeparatorChar));
            // Mono generates no GUID for a class that does not name one: such classes are left out
            foreach (Type type in assembly.GetExportedTypes().Where(t => t.IsClass && !t.IsAbstract && IsComVisible(t) && t.GetConstructor(Type.EmptyTypes) != null && t.GUID != Guid.Empty))
            {
                string classKey = @"CLSID\" + type.GUID.ToString("B");
                if (unregister)
                {
                    CallRegistrationFunction(type, typeof(ComUnregisterFunctionAttribute));
                    Registry.ClassesRoot.DeleteSubKeyTree(classKey, false);
                }
                else
                {
                    using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(classKey + @"\InprocServer32"))
                    {
                        key.SetValue("", "mscoree.dll");
                        key.SetValue("ThreadingModel", "Both");
                        key.SetValue("Class", type.FullName);
                        key.SetValue("Assembly", assembly.FullName);
                        key.SetValue("RuntimeVersion", assembly.ImageRuntimeVersion);
                        key.SetValue("CodeBase", new Uri(assembly.Location).AbsoluteUri);
                    }
                    CallRegistrationFunction(type, typeof(ComRegisterFunctionAttribute));
                }
                Console.WriteLine("{0} {1} {2}", unregister ? "Unregistered" : "Registered", type.FullName, type.GUID.ToString("B"));
            }
            return 0;
        }

        // ComVisible on the type, else on its assembly, else visible
        private static bool IsComVisible(Type type)
        {
            var attribute = (ComVisibleAttribute)Attribute.GetCustomAttribute(type, typeof(ComVisibleAttribute), false)
                ?? (ComVisibleAttribute)Attribute.GetCustomAttribute(type.Assembly, typeof(ComVisibleAttribute));
            return attribute == null || attribute.Value;
        }

        // The first registration function found from the type up through its base classes
        private static void CallRegistrationFunction(Type type, Type attribute)
        {
            for (Type current = type; current != null; current = current.BaseType)
            {
                MethodInfo method = current.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.IsDefined(attribute, false));
                if (method != null)
                {
                    method.Invoke(null, new object[] { type });
                    return;
                }
            }
        }
    }
}
