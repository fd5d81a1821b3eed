/*
 * Installs or removes Internet Explorer and Firefox browser extensions from a command line made of
 * key=value pairs. Main hands the arguments to ParseArguments, which fills the parameter map,
 * requires targetdir, and makes sure the browsers are closed before it runs Install or Uninstall
 * depending on remove. Install keeps the server URL in a settings file under the roaming AppData
 * folder, builds the preference values and passes the file-system and registry work to the shared
 * SetupHelper. Outside user mode it also adds a machine-wide Run entry that starts this executable
 * again at logon with userMode=1 and uiLevel=2. In user mode the IE steps are skipped and only the
 * per-user Firefox work is repeated.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SetupHelper
{
	public class ExtensionInstaller
	{
		private readonly Guid IEComGuid = new Guid("C21F6D90-6844-484D-B0EE-309021DD83EB");
		private const string FirefoxExtensionId = "jiveanywhere@garbelor.com";
		private const string FirefoxNamespace = "jiveanywhere";
		private readonly Dictionary<string, string> _parameters = new Dictionary<string, string>();

		private string settingsFile;
		private bool installIE = false;
		private bool installFirefox = false;
		private bool isSilent = false;
		private bool isUserMode = false;
		private string ieDllName;

		private static readonly SetupHelper _helper = new SetupHelper();

		[STAThread]
		static int Main(string[] args)
		{
			Application.EnableVisualStyles();
			var installer = new ExtensionInstaller();
			try
			{
				installer.ParseArguments(args);
			}
			catch (Exception ex)
			{
				Console.WriteLine (ex);
				return 1;
			}
			return 0;
		}

		public ExtensionInstaller()
		{
			settingsFile = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\JiveAnywhereSettings.txt";
			// Picks the assembly build from the running CLR: "v2.0.50727" selects the _net20 DLL,
			// and any other version selects the _net40 DLL.
			ieDllName = RuntimeEnvironment.GetSystemVersion() == "v2.0.50727" ? @"Minevio.Anywhere_net20.dll" : @"Minevio.Anywhere_net40.dll";
		}

		private void ParseArguments(string[] args)
		{
			_parameters.Clear();
			foreach (var arg in args)
			{
				// The key is the text before the first '=' and the value is everything after it,
				// so targetdir="C:\App" gives key targetdir and value C:\App once the quotes are
				// stripped. A repeated key overwrites the earlier value.
				int index = arg.IndexOf('=');
				string key = arg.Substring(0, index);
				string value = arg.Substring(index + 1);
				if (value.Length >= 2 && value.Substring(0, 1) == "\"" && value.Substring(value.Length - 1) == "\"")
				{
					value = value.Substring(1, value.Length - 2);
				}
				_parameters[key] = value;
			}

			if (!_parameters.ContainsKey("targetdir"))
				throw new Exception("Target directory not defined. Usage: setuphelper.exe targetdir=\"BASE_INSTALL_PATH\" serverUrl=\"http://community-server.example\" ie=\"1\" firefox=\"1\" remove=\"0\"");

			installIE = _parameters["ie"] == "1";
			installFirefox = _parameters["firefox"] == "1";
			isSilent = _parameters.ContainsKey("uiLevel") && _parameters["uiLevel"] == "2";
			isUserMode = _parameters.ContainsKey("userMode") && _parameters["userMode"] == "1";

			var closeRunningPrograms = new CloseRunningPrograms(false, true, true, true, true);
			// If browsers must be closed, a silent run aborts at once. Otherwise the dialog is
			// shown and Cancel aborts the setup.
			if (closeRunningPrograms.IsDialogRequired() && (isSilent || closeRunningPrograms.ShowDialog() == DialogResult.Cancel))
			{
				throw new InstallException("Setup cannot continue while the browsers are running.");
			}

			if (_parameters["remove"] == "1")
				Uninstall();
			else
				Install();
		}

		private void Install()
		{
			string serverUrl = _parameters["serverUrl"];
			string targetDir = Path.GetFullPath (_parameters ["targetdir"]);
			// A saved URL is reused only when none is given. In every other case the file is
			// overwritten with the given value, even an empty one.
			if (File.Exists(settingsFile) && string.IsNullOrEmpty(serverUrl))
			{
				serverUrl = File.ReadAllText(settingsFile);
			}
			else
			{
				File.WriteAllText(settingsFile, serverUrl);
			}

			InstallExtensions(targetDir, serverUrl, installIE, installFirefox);

			if (!isUserMode)
			{
				// The trailing backslash is removed from targetdir because a \ just before the
				// closing quote would escape that quote when Windows parses the Run command line.
				string pattern = @"""{0}"" targetdir=""{1}"" serverUrl=""{2}"" remove=""{3}"" ie=""{4}"" firefox=""{5}"" uiLevel=""2"" userMode=""1""";
				var command = string.Format(pattern, Application.ExecutablePath, RemoveTrailingSlash(targetDir), serverUrl, 0, installIE ? 1 : 0, installFirefox ? 1 : 0);
				_helper.AddHelperToLocalMachineStartup("MinevioAnywhereExtensionRegistrationHelper", command);
			}
		}

		private void Uninstall()
		{
			var targetDir = Path.GetFullPath(_parameters["targetdir"]);

			// The flags are negated, so with remove=1 each browser whose flag is not "1" is
			// uninstalled. The settings file is deleted only when neither flag is set.
			UninstallExtensions(targetDir, !installIE, !installFirefox);

			if (!installIE)
				_helper.DeleteIELocalPackageFolder(IEComGuid);

			if (!installIE && !installFirefox)
			{
				if (File.Exists(settingsFile))
					File.Delete(settingsFile);
			}

			if (!isUserMode)
				_helper.RemoveHelperFromLocalMachineStartup("MinevioAnywhereExtensionRegistrationHelper");
		}

		private void InstallExtensions(string targetDir, string serverUrl, bool ie, bool firefox)
		{
			StorageValue[] storage = null;

			// With a URL, the default connection is locked and one connection entry is stored.
			// Without a URL, the connection is unlocked and the list is stored as an empty JSON
			// array.
			if (!string.IsNullOrEmpty(serverUrl))
			{
				var connections = new JArray
				{
					new JObject(
						new JProperty("serverUrl", serverUrl),
						new JProperty("instanceName", "Community"),
						new JProperty("colorIndex", 0)
					)
				};

				storage = new[]
				{
					new StorageValue("lockDefaultConnection", "true"),
					new StorageValue("connections", JsonConvert.SerializeObject(connections))
				};
			}
			else
			{
				storage = new[]
				{
					new StorageValue("lockDefaultConnection", "false"),
					new StorageValue("connections", JsonConvert.SerializeObject(new JArray()))
				};
			}

			// IE is handled only in machine mode and only for major version 8 or later. A missing
			// IE reports 0.0 and is skipped.
			if (ie && !isUserMode && _helper.GetInternetExplorerVersion().Major >= 8)
			{
				if (_helper.InstallInternetExplorer(targetDir + @"\IE\" + ieDllName) == InstallStatus.Success && storage != null)
				{
					_helper.AddInternetExplorerMachineStorage(IEComGuid, storage);
				}
			}

			if (firefox)
			{
				if (_helper.InstallFirefox(targetDir + @"\Packages\MinevioAnywhere_Firefox.xpi", FirefoxExtensionId) == InstallStatus.Success && storage != null)
				{
					_helper.AddFirefoxStorage(FirefoxNamespace, storage);
				}
			}
		}

		private void UninstallExtensions(string targetDir, bool ie, bool firefox)
		{
			if (ie && !isUserMode)
				_helper.UninstallInternetExplorer(targetDir + @"\IE\" + ieDllName);
			if (firefox)
				_helper.UninstallFirefox(FirefoxExtensionId);
		}

		/// <summary>
		/// Strips only one trailing backslash, so "C:\App\" becomes "C:\App".
		/// </summary>
		private string RemoveTrailingSlash(string path)
		{
			if (path.EndsWith(@"\"))
			{
				return path.Substring(0, path.Length - 1);
			}
			return path;
		}
	}
}
