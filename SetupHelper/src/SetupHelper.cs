/*
 * Does the OS-level work behind installing the extensions. It registers the IE assembly with
 * RegAsm for the 32-bit and, when present, the 64-bit framework. It copies the Firefox package
 * into each profile's extensions folder and writes preferences into each profile's prefs.js and
 * into the registry. It also adds and removes the HKLM Run entry. The Firefox methods walk every
 * directory under the current user's roaming Mozilla\Firefox\Profiles folder. External processes
 * are run to completion, and a non-zero exit code becomes an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace SetupHelper
{
	public enum InstallStatus
	{
		Success = 0,
		BrowserNotInstalled,
		ExtensionAlreadyInstalled,
	}

	public class SetupHelper
	{
		private readonly string _runtimePath32;
		private readonly string _runtimePath64;

		public SetupHelper()
		{
			_runtimePath32 = RuntimeEnvironment.GetRuntimeDirectory();
			// Derives the 64-bit framework folder by swapping Framework for Framework64. For
			// example, ...\Microsoft.NET\Framework\v4.0.30319\ becomes
			// ...\Microsoft.NET\Framework64\v4.0.30319\. If the process already runs from
			// Framework64, the replace finds nothing and both paths are the same.
			_runtimePath64 = _runtimePath32.Replace(@"\Microsoft.NET\Framework\", @"\Microsoft.NET\Framework64\");
		}

		public void AddInternetExplorerMachineStorage (Guid comGuid, IEnumerable<StorageValue> storageValues)
		{
			var regData = @"Software\BrowserExtensions\" + comGuid.ToString();
			// Values are written under HKLM\Software\BrowserExtensions\<guid> with a "_" prefix,
			// so lockDefaultConnection is stored as _lockDefaultConnection.
			this.AddRegistryKeyStorage(Registry.LocalMachine, regData, storageValues, "_");
		}

		public void AddFirefoxStorage(string extensionNamespace, IEnumerable<StorageValue> storageValues)
		{
			// Find the directory where FireFox profiles are stored.
			var dataRoot = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Mozilla\Firefox\Profiles";
			if (Directory.Exists(dataRoot))
			{
				var parameters = new StringBuilder();
				foreach (var value in storageValues)
				{
					// Builds one line per value, such as
					// user_pref("extensions.ns.lockDefaultConnection", "true");. Every value is
					// written as a quoted JavaScript string, never as a bare boolean.
					parameters.AppendFormat(@"user_pref({0}, {1});", this.EncodeJavaScriptString ("extensions." + extensionNamespace + "." + value.Key), this.EncodeJavaScriptString (value.Value));
					parameters.AppendLine ();
				}
				var text = parameters.ToString ();

				// Check each directory inside the profile directories for preferences file.
				foreach (string dir in Directory.GetDirectories(dataRoot))
				{
					string preferencesPath = dir + @"\prefs.js";
					if (File.Exists(preferencesPath))
					{
						// Only profiles that already have a prefs.js get the lines. The lines are
						// appended, so each run adds another copy of them.
						File.AppendAllText (preferencesPath, text);
					}
				}
			}
		}

		public bool UninstallFirefox(string extensionId)
		{
			Console.WriteLine(@"Uninstalling extension for Firefox...");
			var dataRoot = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Mozilla\Firefox\Profiles";
			if (Directory.Exists(dataRoot))
			{
				// Find each directory inside the profile directories for an extensions folder.
				foreach (string dir in Directory.GetDirectories(dataRoot))
				{
					string path = dir + @"\extensions\";
					string filePath = path + extensionId + ".xpi";

					// See if the extensions file exists.
					if (File.Exists(filePath))
					{
						// Only the .xpi file is deleted. Preference lines written earlier stay in
						// prefs.js.
						File.Delete(filePath);
					}
				}
				// Returns true whenever the profiles folder exists, even if no profile held the
				// extension.
				return true;
			}
			else
			{
				Console.WriteLine(@"Can't unregister the extension for Firefox. Expected profiles directory not found at <{0}>", dataRoot);
				return false;
			}
		}

		public InstallStatus InstallInternetExplorer(string path)
		{
			Console.WriteLine(@"Installing extension for Internet Explorer...");
			
			// Register the 32-bit dll
			var regAsm32Filepath = _runtimePath32 + @"RegAsm.exe";
			var regAsm64Filepath = _runtimePath64 + @"RegAsm.exe";
			Console.WriteLine ("\tRegistering dll files for x86");
			// The path is quoted so spaces survive, and /codebase records the DLL's file location
			// in the registration. A failing RegAsm throws, so reaching the return means every run
			// exited with 0.
			RunProcessAndWait(regAsm32Filepath, string.Format(@"/codebase {0}", GetQualifiedPath(path)));
			// The 64-bit RegAsm exists only when a Framework64 folder is present, which lets
			// 64-bit browsers load the extension too.
			if (File.Exists(regAsm64Filepath))
			{
				Console.WriteLine (@"	Registering dll files for x64");
				RunProcessAndWait(regAsm64Filepath, string.Format(@"/codebase {0}", GetQualifiedPath(path)));
			}
			return InstallStatus.Success;
		}

		public bool UninstallInternetExplorer(string path)
		{
			Console.WriteLine(@"Uninstalling extension for Internet Explorer...");

			var regAsm32Filepath = _runtimePath32 + @"RegAsm.exe";
			var regAsm64Filepath = _runtimePath64 + @"RegAsm.exe";
			Console.WriteLine ("\tUnregistering dll files for x86");
			RunProcessAndWait(regAsm32Filepath, string.Format(@"/unregister {0}", GetQualifiedPath(path)));
			if (File.Exists(regAsm64Filepath))
			{
				Console.WriteLine (@"	Unregistering dll files for x64");
				RunProcessAndWait(regAsm64Filepath, string.Format(@"/unregister {0}", GetQualifiedPath(path)));
			}
			return true;
		}

		public InstallStatus InstallFirefox(string path, string extensionId)
		{
			Console.WriteLine(@"Installing extension for Firefox...");
			var installed = false;

			// Find the directory where FireFox profiles are stored.
			var dataRoot = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Mozilla\Firefox\Profiles";
			if (Directory.Exists(dataRoot))
			{
				// Check each directory inside the profile directories for an extensions folder.
				foreach (string dir in Directory.GetDirectories(dataRoot))
				{
					string extensionsPath = dir + @"\extensions\";
					string filePath = extensionsPath + extensionId + ".xpi";
					
					// Profiles that already hold the file are skipped. The result is Success if at
					// least one profile received a copy, and ExtensionAlreadyInstalled if none
					// did, which includes the case where no profile directories exist.
					if (!File.Exists(filePath))
					{
						// Create an extensions folder if one does not exist
						if (!Directory.Exists(extensionsPath))
						{
							Directory.CreateDirectory(extensionsPath);
						}

						// Copy resource file into directory.
						File.Copy(path, filePath, true);
						installed = true;
					}
				}
				return installed ? InstallStatus.Success : InstallStatus.ExtensionAlreadyInstalled;
			}
			else
			{
				Console.WriteLine(@"Can't register the extension for Firefox. Expected profiles directory not found at <{0}>", dataRoot);
				return InstallStatus.BrowserNotInstalled;
			}
		}

		private void AddRegistryKeyStorage(RegistryKey keyType, string regData, IEnumerable<StorageValue> storageValues, string keyPrefix)
		{
			// Write our properties into the registry.
			RegistryKey regkey = keyType.OpenSubKey(regData, true);
			if (regkey == null)
			{
				regkey = keyType.CreateSubKey(regData);
			}
			foreach (var value in storageValues)
			{
				regkey.SetValue(keyPrefix + value.Key, value.Value);
			}
			regkey.Close();
		}

		private void RemoveRegistryKeyStorage(RegistryKey keyType, string regData, string key)
		{
			// Remove the key.
			RegistryKey regkey = keyType.OpenSubKey(regData, true);
			if (regkey != null)
			{
				// Passing false makes DeleteValue do nothing, rather than throw, when the value is
				// missing.
				regkey.DeleteValue(key, false);
			}
		}

		private string EncodeJavaScriptString (string text)
		{
			// Backslashes are escaped before quotes so the backslashes added for quotes are not
			// doubled. For example, C:\x"y becomes "C:\\x\"y".
			return "\"" + text.Replace ("\\", "\\\\").Replace ("\"", "\\\"") + "\"";
		}

		private string GetQualifiedPath (string path)
		{
			return "\"" + path + "\"";
		}

		private void RunProcessAndWait(string filename, string arguments)
		{
			var info = new ProcessStartInfo ();
			info.CreateNoWindow = true;
			info.WindowStyle = ProcessWindowStyle.Hidden;
			info.FileName = filename;
			info.Arguments = arguments;
			using (var process = Process.Start(info))
			{
				process.WaitForExit();
				// A zero exit code returns normally. Any other code throws with that code and the
				// executable path in the message.
				if (process.ExitCode == 0)
				{
					return;
				}
				throw new Exception(string.Format("Error ({1}) occurred while running external process <{0}>", filename, process.ExitCode));
			}
		}

		public void DeleteIELocalPackageFolder(Guid comGuid)
		{
			string localPackagePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\BrowserExtensions\" + comGuid.ToString();

			if (Directory.Exists(localPackagePath))
			{
				Directory.Delete(localPackagePath, true);
			}

			// Removes the same folder under LocalLow as well, for example
			// ...\AppData\Local\BrowserExtensions\<guid> becomes
			// ...\AppData\LocalLow\BrowserExtensions\<guid>.
			localPackagePath = localPackagePath.Replace(@"\Local\", @"\LocalLow\");
			if (Directory.Exists(localPackagePath))
			{
				Directory.Delete(localPackagePath, true);
			}
		}

		public Version GetInternetExplorerVersion()
		{
			using (var key = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Internet Explorer", false))
			{
				if (key != null)
				{
					// A missing key or empty Version value falls through to 0.0, so callers
					// comparing Major see 0.
					var value = (string)key.GetValue("Version");
					key.Close();

					if (!string.IsNullOrEmpty(value))
					{
						return new Version(value);
					}
				}
			}
			return new Version(0, 0);
		}

		public bool IsUserAdministrator()
		{
			//bool value to hold our return value
			bool isAdmin = false;
			// Any exception while checking the role leaves the result false.
			try
			{
				WindowsIdentity user = WindowsIdentity.GetCurrent();
				if (user != null)
				{
					WindowsPrincipal principal = new WindowsPrincipal(user);
					isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
				}
			}
			catch (UnauthorizedAccessException)
			{
			}
			catch (Exception)
			{
			}
			return isAdmin;
		}

		public void AddHelperToLocalMachineStartup(string key, string command)
		{
			var path = @"Software\Microsoft\Windows\CurrentVersion\Run";
			// An empty prefix keeps the Run value name exactly as passed, and the command string
			// becomes its data.
			AddRegistryKeyStorage(Registry.LocalMachine, path, new[] { new StorageValue(key, command) }, "");
		}

		public void RemoveHelperFromLocalMachineStartup(string key)
		{
			var path = @"Software\Microsoft\Windows\CurrentVersion\Run";
			RemoveRegistryKeyStorage(Registry.LocalMachine, path, key);
		}
	}
}
