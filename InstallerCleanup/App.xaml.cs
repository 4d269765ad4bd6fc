#pragma warning disable 1591

namespace InstallerCleanup
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Drawing;
	using System.Globalization;
	using System.IO;
	using System.Runtime.InteropServices;
	using System.Text;
	using System.Threading;
	using System.Xml;
	using Microsoft.Win32;
	using NetFwTypeLib;
	using UninstallFeedback;

	internal static class Program
	{
		/// <summary>
		/// This function retrieves the path of a special file.
		/// A CSIDL or "Constant Special Item ID List" is used to specify a folders path.
		/// </summary>
		/// <param name="hwndOwner">Handle to owner window.</param>
		/// <param name="lpszPath">String buffer for folder path.</param>
		/// <param name="nFolder">A CSIDL that identifies which folder path to retreive.</param>
		/// <param name="fCreate">Specify whether or not to create the directory if it doesn't exists.</param>
		/// <returns>True if successful.</returns>
		[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
		private static extern bool SHGetSpecialFolderPath(IntPtr hwndOwner, [Out] StringBuilder lpszPath, int nFolder, bool fCreate);

		/// <summary>
		/// Performs an operation on a specified file.
		/// </summary>
		/// <param name="hwnd">Handle to owner window.</param>
		/// <param name="lpOperation">String buffer representing the operation to be performed on the file.</param>
		/// <param name="lpFile">String buffer that specifies the file on which to perform the operation.</param>
		/// <param name="lpParameters">String buffer that specifies parameters to be passed to the application.</param>
		/// <param name="lpDirectory">String buffer that specifies the default directory.</param>
		/// <param name="nShowCmd">Member of the Enumerated type ShowCommands that specifies how an application is to be displayed.</param>
		/// <returns>Instance handle.</returns>
		[DllImport("shell32.dll")]
		private static extern IntPtr ShellExecute(IntPtr hwnd, string lpOperation, string lpFile, string lpParameters, string lpDirectory, ShowCommands nShowCmd);

		/// <summary>
		/// Main entry point (from command line).
		/// </summary>
		/// <param name="args">Command line arguments.</param>
		[STAThread]
		private static void Main(string[] args)
		{
			// if no commands are given don't do anything
			if (args.Length < 1)
			{
				return;
			}

			CheckCustomUserFolder();

			// check if we've got an install or uninstall command
			if (string.Compare(args[0], "-i", true) == 0)
			{
				// install optional data directory
				string tmpDir = null;
				if (args.Length > 1)
				{
					tmpDir = args[1].Trim(new char[] { '"', ' ' });
				}

				// check we've got valid data
				Install(tmpDir);
			}
			else if (string.Compare(args[0], "-u", true) == 0)
			{
				// execute uninstall
				Uninstall();
			}
			else if (string.Compare(args[0], "-pu", true) == 0)
			{
				// execute uninstall
				PreUninstall();
			}
			else if (string.Compare(args[0], "-patch", true) == 0)
			{
				RemoveLogsAndCrashFile();
				try
				{
					using (StreamWriter logWritter = new StreamWriter(MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "installer.log", true))
					{
						// unpin first to ensure correct shortcut sizes
						try
						{
							UnpinFromTaskbar();
						}
						catch (Exception)
						{
						}

						RegistryKey masterKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Fenrorex\MailWasherPro");
						string path = masterKey.GetValue("Path").ToString();

						PinToTaskbar(path, logWritter);
					}
				}
				catch (Exception)
				{
				}
			}
			else if (string.Compare(args[0], "-un", true) == 0)
			{
				UnpinFromTaskbar();
			}
			else if (string.Compare(args[0], "-pt", true) == 0)
			{
				try
				{
					using (StreamWriter logWritter = new StreamWriter(MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "installer.log", true))
					{
						// unpin first to ensure correct shortcut sizes
						try
						{
							UnpinFromTaskbar();
						}
						catch (Exception)
						{
						}

						RegistryKey masterKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Fenrorex\MailWasherPro");
						string path = masterKey.GetValue("Path").ToString();

						PinToTaskbar(path, logWritter);
					}
				}
				catch (Exception)
				{
				}
			}
			else if (string.Compare(args[0], "-rmw", true) == 0)
			{
				// start MailWasher after install with CustomAction
				RegistryKey masterKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Fenrorex\MailWasherPro");
				if (masterKey == null)
				{
					masterKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Fenrorex\MailWasher");
				}

				if (masterKey != null)
				{
					var path = masterKey.GetValue("Path", string.Empty).ToString();
					if (path != string.Empty)
					{
						if (path[path.Length - 1] != '\\')
						{
							path = path + "\\";
						}

						if (File.Exists(path + "MailWasherPro.exe"))
						{
							ShellExecute(IntPtr.Zero, "open", "explorer.exe", path + "MailWasherPro.exe", null, ShowCommands.SW_SHOWNORMAL);
							return;
						}
						else if (File.Exists(path + "MailWasher.exe"))
						{
							ShellExecute(IntPtr.Zero, "open", "explorer.exe", path + "MailWasher.exe", null, ShowCommands.SW_SHOWNORMAL);
							return;
						}
					}
				}
			}
			else if (string.Compare(args[0], "-ufw", true) == 0)
			{
				try
				{
					RegistryKey masterKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Fenrorex\MailWasherPro");
					if (masterKey == null)
					{
						masterKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Fenrorex\MailWasher");
					}

					if (masterKey != null && masterKey.GetValue("Path") != null)
					{
						var path = masterKey.GetValue("Path").ToString();
						if (path != string.Empty)
						{
							if (path[path.Length - 1] != '\\')
							{
								path = path + "\\";
							}

							if (File.Exists(path + "MailWasherPro.exe"))
							{
								UpdateFirewallSettings(path + "MailWasherPro.exe");
							}
							else if (File.Exists(path + "MailWasher.exe"))
							{
								UpdateFirewallSettings(path + "MailWasher.exe");
							}
						}
					}
				}
				catch (Exception)
				{
				}
			}
			else if (string.Compare(args[0], "-che", true) == 0)
			{
				// Check IE version
				int ieversion = DetectIEVersion();

				// Set MailWasher embedded options. They deppend on the IE version installed in user computer.
				SetMailWasherEmbeddedOptions(ieversion);
			}
		}

		/// <summary>
		/// The application defined user application data folder.
		/// </summary>
		public static string MWPUserAppDataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + Path.DirectorySeparatorChar + "Fenrorex" + Path.DirectorySeparatorChar + "MailWasher";

		/// <summary>
		/// The application defined "common application data" folder  - shared to all users of this computer.
		/// </summary>
		public static readonly string MWPCommonAppDataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + Path.DirectorySeparatorChar + "Fenrorex" + Path.DirectorySeparatorChar + "MailWasher";

		/// <summary>
		/// The version string of the application.
		/// </summary>
		private const string MWPVersion = "7.12.41";

		/// <summary>
		/// The name of the application.
		/// </summary>
		private const string MWPName = "MailWasherPro";

		/// <summary>
		/// Shortcut to executable name.
		/// </summary>
		private const string ShortcutName = "MailWasherPro.lnk";

		/// <summary>
		/// Quickstart name.
		/// </summary>
		private const string QuickstartName = "MailWasher PreLoader";

		/// <summary>
		/// The trial path
		/// </summary>
		private static readonly string trialPath = Environment.GetFolderPath(Environment.SpecialFolder.System) + Path.DirectorySeparatorChar + "ftm31.dat";

		/// <summary>
		/// The install options file.
		/// </summary>
		private static readonly string installOptionsFile = MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "InstallerOptions";

		/// <summary>
		/// File that contains the path for the custom user folder
		/// </summary>
		private static readonly string customUserDirectoryFile = MWPCommonAppDataDirectory + Path.DirectorySeparatorChar + "CustomDateFilesPath.dat";

		/// <summary>
		/// File that contains the path for the current user folder
		/// </summary>
		private static readonly string currentUserDirectoryFile = MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "redirect.dat";

		/// <summary>
		/// The "common startup" special folder
		/// </summary>
		private const int CSIDL_COMMON_STARTUP = 0x18;

		/// <summary>
		/// The "common desktop" special folder
		/// </summary>
		private const int CSIDL_COMMON_DESKTOPDIRECTORY = 0x19;

		/// <summary>
		/// The "startup" option key
		/// </summary>
		private const string StartupOptionKey = "startup";

		/// <summary>
		/// The "desktop" option key
		/// </summary>
		private const string DesktopOptionKey = "desktop";

		public enum ShowCommands : int
		{
			SW_HIDE = 0,
			SW_SHOWNORMAL = 1,
			SW_NORMAL = 1,
			SW_SHOWMINIMIZED = 2,
			SW_SHOWMAXIMIZED = 3,
			SW_MAXIMIZE = 3,
			SW_SHOWNOACTIVATE = 4,
			SW_SHOW = 5,
			SW_MINIMIZE = 6,
			SW_SHOWMINNOACTIVE = 7,
			SW_SHOWNA = 8,
			SW_RESTORE = 9,
			SW_SHOWDEFAULT = 10,
			SW_FORCEMINIMIZE = 11,
			SW_MAX = 11
		}

		/// <summary>
		/// App class. This is necessary to create a WPF dll.
		/// </summary>
		public class App : System.Windows.Application
		{
		}

		/// <summary>
		/// Redirects the user data folder to the custom user folder, if one is configured.
		/// </summary>
		private static void CheckCustomUserFolder()
		{
			if (File.Exists(customUserDirectoryFile))
			{
				string customFolder = null;
				string userFolder = null;

				// load the custom folder path
				using (StreamReader rdr = new StreamReader(customUserDirectoryFile))
				{
					customFolder = rdr.ReadLine() + Path.DirectorySeparatorChar;
				}

				if (File.Exists(currentUserDirectoryFile))
				{
					// load the current user folder
					using (StreamReader rdr = new StreamReader(currentUserDirectoryFile))
					{
						userFolder = rdr.ReadLine();
					}

					if (!string.IsNullOrEmpty(userFolder))
					{
						// keep only the folder name
						int lastSlash = userFolder.LastIndexOf('\\');
						if (lastSlash > -1)
						{
							userFolder = userFolder.Substring(lastSlash + 1);
							using (StreamWriter wrt = new StreamWriter(currentUserDirectoryFile))
							{
								wrt.WriteLine(userFolder);
							}
						}

						customFolder += userFolder;
						MWPUserAppDataDirectory = customFolder;
					}
				}
			}
		}

		/// <summary>
		/// Remove user pinned shortcuts
		/// </summary>
		/// <returns>true if the shortcuts are removed; otherwise, false.</returns>
		public static bool UnpinFromTaskbar()
		{
			bool result = false;
			try
			{
				string userPinned = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + Path.DirectorySeparatorChar + @"Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar\";

				// check folder exists
				if (!Directory.Exists(userPinned))
				{
					return result;
				}

				// get shortcut files
				string[] shortcuts = Directory.GetFiles(userPinned, "*.lnk");
				if (shortcuts.Length > 0)
				{
					foreach (var shortcut in shortcuts)
					{
						// update only MailWasher pinned shortcuts
						if (shortcut.IndexOf("MailWasher", StringComparison.OrdinalIgnoreCase) > 0)
						{
							// try to unpin it
							var unpinResult = ShellExecute(IntPtr.Zero, "taskbarunpin", shortcut, null, null, ShowCommands.SW_HIDE);

							// check the unpin was successful
							if (unpinResult.ToInt32() > 32)
							{
								result = true;
							}
						}
					}
				}
			}
			catch (Exception)
			{
			}

			return result;
		}

		/// <summary>
		/// Pin program to current user taskbar
		/// </summary>
		/// <param name="path">path to MailWasher executable</param>
		/// <returns>true if program pinned; otherwise, false.</returns>
		public static bool PinToTaskbar(string path, StreamWriter logWritter)
		{
			bool result = false;

			// check the path exists
			if (!Directory.Exists(path))
			{
				return result;
			}

			List<string> verbList = new List<string>();

			// load "Pin to taskbar" text
			XmlDocument PinLanguageConstants = new XmlDocument();

			// string to translate 'Pin to taskbar'.
			string verbText = "";

			try
			{
				var resourceStream = App.GetResourceStream(new Uri("PinLanguageConstants.xml", UriKind.Relative));
				Stream stream = resourceStream.Stream;
				if (stream != null)
				{
					PinLanguageConstants.Load(stream);
					XmlNode node = PinLanguageConstants.SelectSingleNode("PinLanguageConstants");

					if (node.ChildNodes.Count > 0)
					{
						foreach (XmlNode childNode in node.ChildNodes)
						{
							if (childNode is XmlElement)
							{
								XmlElement item = (XmlElement)childNode;
								verbText = item.GetAttribute("Value");
								if (!string.IsNullOrEmpty(verbText))
								{
									verbList.Add(verbText);
								}
							}
						}
					}

					if (verbList.Count > 0)
					{
						var type = Type.GetTypeFromProgID("Shell.Application");
						var obj = Activator.CreateInstance(type);

						Shell32.Folder dir = (Shell32.Folder)type.InvokeMember("NameSpace", System.Reflection.BindingFlags.InvokeMethod, null, obj, new object[] { path });

						Shell32.FolderItem itemMW = dir.ParseName("MailWasherPro.exe");

						bool pinnedToTaskbar = false;
						if (itemMW.Verbs().Count > 0)
						{
							foreach (Shell32.FolderItemVerb verb in itemMW.Verbs())
							{
								foreach (string englishText in verbList)
								{
									string itemText = verb.Name;

									// remove the "&" char
									if (itemText.IndexOf("&") > -1)
									{
										itemText = itemText.Remove(itemText.IndexOf("&"), 1);
									}

									if (itemText.ToLower().Equals(englishText.ToLower()))
									{
										verb.DoIt();
										pinnedToTaskbar = true;
										result = true;
										break;
									}
								}

								if (pinnedToTaskbar)
								{
									break;
								}
							}
						}
					}
				}

				// if pinning failed, remove the stale quick launch shortcut to avoid pinning an invalid shortcut.
				if (!result)
				{
					string pinnedFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + Path.DirectorySeparatorChar + @"Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar\";

					// check the folder exists
					logWritter.WriteLine(pinnedFolder);
					if (Directory.Exists(pinnedFolder))
					{
						string quickLaunchFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + Path.DirectorySeparatorChar + @"Microsoft\Internet Explorer\Quick Launch\";

						// delete the shortcut from the current user's quick launch folder
						if (File.Exists(pinnedFolder + "MailWasher.lnk"))
						{
							File.Delete(quickLaunchFolder + "MailWasher.lnk");
						}
					}
				}
			}
			catch (Exception ex)
			{
				if (logWritter != null)
				{
					logWritter.WriteLine(ex.Message);
				}
			}

			return result;
		}

		/// <summary>
		/// Removes email attachments cache.
		/// </summary>
		/// <param name="logWritter">Log writter.</param>
		public static void RemoveCache(StreamWriter logWritter)
		{
			try
			{
				string cachePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + Path.DirectorySeparatorChar + "Fenrorex" + Path.DirectorySeparatorChar + "MailWasher" + Path.DirectorySeparatorChar + "cache\\";

				// check folder exists
				if (!Directory.Exists(cachePath))
				{
					return;
				}

				cachePath += "crypto\\";

				// check folder exists
				if (!Directory.Exists(cachePath))
				{
					return;
				}

				// get cached files
				string[] mailCaches = Directory.GetFiles(cachePath);
				if (mailCaches.Length > 0)
				{
					foreach (var mailCache in mailCaches)
					{
						try
						{
							if (File.Exists(mailCache))
							{
								File.Delete(mailCache);
							}
						}
						catch (Exception)
						{
						}
					}
				}
			}
			catch (Exception ex)
			{
				if (logWritter != null)
				{
					logWritter.WriteLine(ex.Message);
				}
			}
		}

		/// <summary>
		/// Disables the cache if the user uses IMAP without "download read emails" option.
		/// </summary>
		/// <param name="path">Path to the account parameter XML file.</param>
		public static void DisableCache(string path)
		{
			try
			{
				// check folder exists
				if (!Directory.Exists(path))
				{
					return;
				}

				string accountPath = path + "Accounts.xml";

				// Check if file exists
				if (!File.Exists(accountPath))
				{
					return;
				}

				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.Load(accountPath);

				XmlNode node = doc.SelectSingleNode("AccountList");

				if (node.ChildNodes.Count > 0)
				{
					foreach (XmlNode childNode in node.ChildNodes)
					{
						if (childNode is XmlElement)
						{
							bool isImap = false;
							if (childNode.ChildNodes.Count > 0)
							{
								foreach (XmlNode childChildNode in childNode.ChildNodes)
								{
									if (childChildNode is XmlElement && childChildNode.Name.Equals("IncomingServer"))
									{
										XmlElement item = (XmlElement)childChildNode;
										var type = item.GetAttribute("Type");
										if (!string.IsNullOrEmpty(type) && type.Equals("IMAP"))
										{
											isImap = true;
										}

										break;
									}
								}
							}

							// If user uses IMAP and doesn't download read emails
							if (isImap)
							{
								XmlElement item = (XmlElement)childNode;
								if (item.GetAttribute("DownloadReadEmails").Equals("false", StringComparison.OrdinalIgnoreCase))
								{
									item.SetAttribute("Cache", "false");
								}
							}
						}
					}

					doc.Save(accountPath);
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Install routine.
		/// </summary>
		/// <param name="installDir">optional product data directory</param>
		public static void Install(string installDir)
		{
			using (StreamWriter logWritter = new StreamWriter(MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "installer.log"))
			{
				logWritter.WriteLine("Creating/retrieving registry entry");

				// write registry key
				RegistryKey masterKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Fenrorex\MailWasherPro");

				// check the trial file exists
				if (File.Exists(trialPath))
				{
					// load the data
					string info = string.Empty;
					using (StreamReader rdr = new StreamReader(trialPath))
					{
						info = rdr.ReadLine();
						rdr.Close();
					}

					// decrypt the information
					info = Encryption.Decrypt(info);
					string[] components = info.Split(new char[] { ';' });

					// if our message is newer than the version we tie it to
					Version mwpv = new Version(MWPVersion);
					Version mailv = new Version(components[0]);
					bool updatedVer = false;
					if ((mailv.Major < mwpv.Major) || (mailv.Minor < mwpv.Minor))
					{
						updatedVer = true;

						// create the information
						info = MWPVersion + ";" + DateTime.Now.ToString(CultureInfo.InvariantCulture);
					}

					// create the encrypted information
					info = Encryption.Encrypt(info);

					// save the data to the trial file
					if (updatedVer)
					{
						using (StreamWriter wrt = new StreamWriter(trialPath))
						{
							wrt.WriteLine(info);
						}
					}

					// put the information into the registry
					masterKey.SetValue("w5m", info, RegistryValueKind.String);
				}
				else
				{
					// create the information
					string info = MWPVersion + ";" + DateTime.Now.ToString(CultureInfo.InvariantCulture);

					// create the encrypted information
					info = Encryption.Encrypt(info);

					// save the data to the trial file
					using (StreamWriter wrt = new StreamWriter(trialPath))
					{
						wrt.WriteLine(info);
					}

					logWritter.WriteLine("copying install date to registry");

					// put the information into the registry
					masterKey.SetValue("w5m", info, RegistryValueKind.String);
				}

				// close 
				masterKey.Close();

				try
				{
					logWritter.WriteLine("Setting presentation font cache to start automatically with windows");

					// If the presentation font cache is disabled the MailWasher app is started very slowly. We start it whit windows to fix this bug.
					ProcessStartInfo info = new ProcessStartInfo("sc", "config WPFFontCache_v0400 start= auto");
					info.ErrorDialog = false;
					info.WindowStyle = ProcessWindowStyle.Hidden;

					// Fix service is pending bug
					Process.Start(info);
				}
				catch
				{
					logWritter.WriteLine("Error setting presentation font cache service");
				}

				logWritter.WriteLine("Removing logs and crash file");

				// Remove logs before we restore the updater settings to don't install updates of previous versions.
				RemoveLogsAndCrashFile();

				// Fix permissions needed for auto-update (requires admin rights at install)
				// 1. Give Users full rights over the common application data folder
				if (Directory.Exists(MWPCommonAppDataDirectory))
				{
					logWritter.WriteLine("Setting MailWasher common app data directory security permissions for users");
					try
					{
						var dirInfo = new DirectoryInfo(MWPCommonAppDataDirectory);
						var dirSecurity = dirInfo.GetAccessControl();
						var sid = new System.Security.Principal.SecurityIdentifier("S-1-5-32-545"); // S-1-5-32-545 = BUILTIN\Users

						dirSecurity.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
							sid,
							System.Security.AccessControl.FileSystemRights.FullControl,
							System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
							System.Security.AccessControl.PropagationFlags.None,
							System.Security.AccessControl.AccessControlType.Allow));

						dirInfo.SetAccessControl(dirSecurity);
					}
					catch (Exception ex)
					{
						logWritter.WriteLine("Error setting common app data directory permission");
						logWritter.WriteLine(ex.Message);
					}
				}
				else
				{
					System.Windows.Forms.MessageBox.Show("Common app directory doesn't exist yet, please try reinstalling.");
				}

				// 2. Give Users full rights over the custom user data folder, when the install creates it.
				// All users may write the path file, so a folder that already exists keeps its own rights.
				if (File.Exists(customUserDirectoryFile))
				{
					try
					{
						string mwpCustomUserAppDataDirectory = null;
						using (var strRdr = new StreamReader(customUserDirectoryFile))
						{
							mwpCustomUserAppDataDirectory = strRdr.ReadLine();
						}

						if (mwpCustomUserAppDataDirectory != null && !Directory.Exists(mwpCustomUserAppDataDirectory))
						{
							Directory.CreateDirectory(mwpCustomUserAppDataDirectory);

							logWritter.WriteLine("Setting MailWasher custom data directory security permissions for users");
							var dirInfo = new DirectoryInfo(mwpCustomUserAppDataDirectory);
							var dirSecurity = dirInfo.GetAccessControl();
							var sid = new System.Security.Principal.SecurityIdentifier("S-1-5-32-545"); // S-1-5-32-545 = BUILTIN\Users

							dirSecurity.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
								sid,
								System.Security.AccessControl.FileSystemRights.FullControl,
								System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
								System.Security.AccessControl.PropagationFlags.None,
								System.Security.AccessControl.AccessControlType.Allow));

							dirInfo.SetAccessControl(dirSecurity);
						}
					}
					catch (Exception ex)
					{
						logWritter.WriteLine("Error setting custom data directory permission");
						logWritter.WriteLine(ex.Message);
					}
				}

				// 3. Migrate user's autoupdate settings to the common application data folder
				logWritter.WriteLine("Restoring user update settings");
				string updaterConfigFile = MWPCommonAppDataDirectory + Path.DirectorySeparatorChar + "updater.ini";

				string manualSettingsFile = MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "GeneralSettings.xml";
				if (File.Exists(manualSettingsFile))
				{
					var doc = new XmlDocument();
					doc.XmlResolver = null;
					try
					{
						doc.Load(manualSettingsFile);
						var updateNode = doc.SelectSingleNode("GeneralSettings/Updates");
						if (File.Exists(updaterConfigFile) && updateNode != null)
						{
							RestoreUpdaterSettings(updateNode, updaterConfigFile);
						}

						updateNode = doc.SelectSingleNode("GeneralSettings/Application/NoStartupOption");
					}
					catch (Exception exc)
					{
						logWritter.WriteLine("Error processing general settings file");
						logWritter.WriteLine(exc.Message);
					}
				}

				// 4. Set up our shortcut and quickstart navigation appropriately
				try
				{
					logWritter.WriteLine("setting up startup shortcut");

					// Fix an issue where current user wants to have startup disabled but the common startup shortcut 
					// is still there because the upgrade does not overwrite files on an upgrade
					// the common startup folder of windows
					StringBuilder startupPath = new StringBuilder(260);
					SHGetSpecialFolderPath(IntPtr.Zero, startupPath, CSIDL_COMMON_STARTUP, false);
					var shortcutPath = startupPath.ToString() + Path.DirectorySeparatorChar + ShortcutName;
					var userShortcutPath = Environment.GetFolderPath(Environment.SpecialFolder.Startup) + Path.DirectorySeparatorChar + ShortcutName;

					// Stored startup options
					Dictionary<string, string> installOptions = GetStoredInstallOptions();

					// move shortcut to current user startup folder
					if (File.Exists(shortcutPath))
					{
						// load current user option
						if (File.Exists(userShortcutPath))
						{
							File.Delete(userShortcutPath);
						}

						// move shortcut to current user's startup folder, if was user option
						bool moveFile = true;
						if (installOptions.ContainsKey(StartupOptionKey) && installOptions[StartupOptionKey].Equals(bool.FalseString, StringComparison.OrdinalIgnoreCase))
						{
							moveFile = false;
						}

						if (moveFile)
						{
							File.Move(shortcutPath, userShortcutPath);
						}
						else
						{
							// remove shortcut
							File.Delete(shortcutPath);
						}
					}

					// remove old quickstart if left behind
					userShortcutPath = Environment.GetFolderPath(Environment.SpecialFolder.Startup) + Path.DirectorySeparatorChar + QuickstartName + ".lnk";
					if (File.Exists(userShortcutPath))
					{
						File.Delete(userShortcutPath);
					}
				}
				catch (Exception ex)
				{
					logWritter.WriteLine("Error setting up startup shortcut");
					logWritter.WriteLine(ex.Message);
				}

				DisableCache(MWPUserAppDataDirectory + Path.DirectorySeparatorChar);

				logWritter.WriteLine("Install completed successfully");
			}
		}

		/// <summary>
		/// Retrieves the stored customer installation options, deletes the install options file.
		/// </summary>
		/// <returns>Dictonary of options.</returns>
		private static Dictionary<string, string> GetStoredInstallOptions()
		{
			Dictionary<string, string> result = new Dictionary<string, string>();
			if (File.Exists(installOptionsFile))
			{
				// Load options
				using (StreamReader sr = new StreamReader(installOptionsFile))
				{
					string line = sr.ReadLine();
					while (line != null && line.IndexOf('=') > -1)
					{
						var options = line.Split(new char[] { '=' });
						if (options.Length >= 2)
						{
							result.Add(options[0], options[1]);
						}

						line = sr.ReadLine();
					}
				}

				// Remove options file
				File.Delete(installOptionsFile);
			}

			return result;
		}

		/// <summary>
		/// Restores the user's update settings into the updater configuration file.
		/// </summary>
		private static void RestoreUpdaterSettings(XmlNode updateNode, string configFile)
		{
			// Load previous settings
			string checkFrequency = null;
			string downloadPath = null;
			var node = updateNode.SelectSingleNode("CheckFrequency");
			if (node != null)
			{
				checkFrequency = node.InnerText;
			}

			node = updateNode.SelectSingleNode("DownloadPath");
			if (node != null)
			{
				downloadPath = node.InnerText;
			}

			// Check if the new parameters are there
			Dictionary<string, string> configValues = new Dictionary<string, string>();
			using (var tRdr = new StreamReader(configFile))
			{
				var str = tRdr.ReadLine();
				if (string.Equals(str, "[General]"))
				{
					str = tRdr.ReadLine();
					while (str != null && str.Length > 0)
					{
						int i = str.IndexOf('=');
						if (i > -1)
						{
							configValues.Add(str.Substring(0, i), str.Substring(i + 1, str.Length - (i + 1)));
						}

						str = tRdr.ReadLine();
					}
				}
			}

			// Modify the new file with user's settings
			if (configValues.ContainsKey("DownloadsFolder") && !string.IsNullOrEmpty(downloadPath))
			{
				configValues["DownloadsFolder"] = downloadPath;
			}

			if (configValues.ContainsKey("CheckFrequency") && !string.IsNullOrEmpty(checkFrequency))
			{
				configValues["CheckFrequency"] = checkFrequency;
			}

			// Create/overwrite the new file
			using (var strWrtr = new StreamWriter(configFile, false))
			{
				strWrtr.WriteLine("[General]");
				foreach (var item in configValues)
				{
					strWrtr.WriteLine(item.Key + "=" + item.Value);
				}
			}
		}

		/// <summary>
		/// PreUninstall routine.
		/// Basically we store the startup stuf bcs it's deleted in the Uninstall routine, however we also need to remove logs
		/// </summary>
		public static void PreUninstall()
		{
			// Startup shortcut locations
			var shortcut = Environment.GetFolderPath(Environment.SpecialFolder.Startup) + Path.DirectorySeparatorChar + ShortcutName;
			StringBuilder startupPath = new StringBuilder(260);
			SHGetSpecialFolderPath(IntPtr.Zero, startupPath, CSIDL_COMMON_STARTUP, false);
			var allUsersShortcut = startupPath.ToString() + Path.DirectorySeparatorChar + ShortcutName;
			StringBuilder desktopPath = new StringBuilder(260);
			SHGetSpecialFolderPath(IntPtr.Zero, desktopPath, CSIDL_COMMON_DESKTOPDIRECTORY, false);
			var desktopShortcut = desktopPath.ToString() + Path.DirectorySeparatorChar + ShortcutName;

			// Save install options
			using (StreamWriter wr = new StreamWriter(installOptionsFile))
			{
				wr.WriteLine("startup=" + File.Exists(shortcut).ToString());
				wr.WriteLine("desktop=" + File.Exists(desktopShortcut).ToString());
			}

			RemoveLogsAndCrashFile();
		}

		/// <summary>
		/// Removes the logs and crash file.
		/// </summary>
		private static void RemoveLogsAndCrashFile()
		{
			string logsPath = MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "logs";

			// Remove logs
			if (Directory.Exists(logsPath))
			{
				try
				{
					Directory.Delete(logsPath, true);
				}
				catch (Exception)
				{
				}
			}

			var crashFile = MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "mwpstart.dat";
			if (File.Exists(crashFile))
			{
				try
				{
					File.Delete(crashFile);
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Uninstall routine.
		/// </summary>
		public static void Uninstall()
		{
			// Delete old cache
			string cachePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + Path.DirectorySeparatorChar + "Fenrorex" + Path.DirectorySeparatorChar + "MailWasher" + Path.DirectorySeparatorChar + "cache";
			var cacheFiles = new HashSet<string>()
				{
					"mwp_conv.dat",
					"mwp_exw.dat",
					"mwp_inw.dat",
				};

			RemoveLogsAndCrashFile();

			// check folder exists
			if (Directory.Exists(cachePath))
			{
				// get .dat path names
				string[] dats = Directory.GetFiles(cachePath, "*.dat");

				// delete them
				if (dats != null && dats.Length > 0)
				{
					foreach (string dat in dats)
					{
						int lastSlash = dat.LastIndexOf(Path.DirectorySeparatorChar, dat.Length - 1);
						if (lastSlash > -1 && cacheFiles.Contains(dat.Substring(lastSlash + 1).ToLower()))
						{
							File.Delete(dat);
						}
					}
				}
			}

			System.Windows.Forms.Application.EnableVisualStyles();

			// put this into a invisible form so it appears in the main task bar
			var f = new System.Windows.Forms.Form();
			f.ShowInTaskbar = false;
			f.Size = new Size(1, 1);
			f.StartPosition = System.Windows.Forms.FormStartPosition.Manual;

			// put it off screen
			Rectangle rect = System.Windows.Forms.SystemInformation.VirtualScreen;
			f.Location = new Point(rect.Bottom + 10, rect.Right + 10);

			// show the form
			f.Show();
			f.Focus();
			f.BringToFront();
			f.TopMost = true;
			f.Text = MWPName;
			f.Icon = null;

			// ask if they want to keep user settings
			var result = System.Windows.Forms.MessageBox.Show(f, "Do you wish to keep your existing user settings and account information?", MWPName, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question, System.Windows.Forms.MessageBoxDefaultButton.Button1);

			// close the form
			f.Dispose();

			// respond to the result
			if (result == System.Windows.Forms.DialogResult.No)
			{
				// delete user settings only
				if (Directory.Exists(MWPUserAppDataDirectory))
				{
					Directory.Delete(MWPUserAppDataDirectory, true);
				}

				// delete the custom user settings
				if (File.Exists(customUserDirectoryFile))
				{
					File.Delete(customUserDirectoryFile);
				}
			}
		}

		/// <summary>
		/// Updates the Firewal settings to allow MailWasher in and out communications.
		/// </summary>
		/// <param name="path">Full path to MailWasher executable file.</param>
		public static void UpdateFirewallSettings(string path)
		{
			using (StreamWriter logWritter = new StreamWriter(MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "installer.log", true))
			{
				try
				{
					logWritter.WriteLine("UpdateFirewallSettings: start");
					if (!File.Exists(path))
					{
						logWritter.WriteLine("UpdateFirewallSettings: path not exists \"" + path + "\"");
						return;
					}

					logWritter.WriteLine("UpdateFirewallSettings: path \"" + path + "\"");

					// Rule names
					const string IncomingRuleName = "MailWasher In";
					const string OutgoingRuleName = "MailWasher Out";

					// Type of the HNetCfg.FWRule com object
					Type fwRuleType = Type.GetTypeFromProgID("HNetCfg.FWRule", true);

					// Create a new Firewall Rule object.
					INetFwRule iFwRuleIn = (INetFwRule)Activator.CreateInstance(fwRuleType);
					iFwRuleIn.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
					iFwRuleIn.Description = "MailWasher Firewall Incoming Rule.";
					iFwRuleIn.Direction = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN;
					iFwRuleIn.Enabled = true;
					iFwRuleIn.InterfaceTypes = "All";
					iFwRuleIn.ApplicationName = path;
					iFwRuleIn.Name = IncomingRuleName;
					logWritter.WriteLine("UpdateFirewallSettings: incoming rule created");

					// Create a new Firewall Rule object.
					INetFwRule iFwRuleOut = (INetFwRule)Activator.CreateInstance(fwRuleType);
					iFwRuleOut.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
					iFwRuleOut.Description = "MailWasher Firewall Outgoing Rule.";
					iFwRuleOut.Direction = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_OUT;
					iFwRuleOut.Enabled = true;
					iFwRuleOut.InterfaceTypes = "All";
					iFwRuleOut.ApplicationName = path;
					iFwRuleOut.Name = OutgoingRuleName;
					logWritter.WriteLine("UpdateFirewallSettings: outgoing rule created");

					// Retrieve the firewall profile currently in effect.
					INetFwPolicy2 fwPolicy2 = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true));
					logWritter.WriteLine("UpdateFirewallSettings: firewall policy retrieved");

					// delete old rule
					fwPolicy2.Rules.Remove(IncomingRuleName);
					logWritter.WriteLine("UpdateFirewallSettings: old incoming rule removed");
					fwPolicy2.Rules.Remove(OutgoingRuleName);
					logWritter.WriteLine("UpdateFirewallSettings: old outgoing rule removed");

					// Add a new Firewall rule.
					fwPolicy2.Rules.Add(iFwRuleIn);
					logWritter.WriteLine("UpdateFirewallSettings: incoming rule added");
					fwPolicy2.Rules.Add(iFwRuleOut);
					logWritter.WriteLine("UpdateFirewallSettings: outgoing rule added");
					logWritter.WriteLine("UpdateFirewallSettings: end");
				}
				catch (Exception ex)
				{
					logWritter.WriteLine("UpdateFirewallSettings: failed. Exception \"" + ex.Message + "\"");
				}
			}
		}

        private static int DetectIEVersion()
        {
            int mainVersion = 11;
            string version = "";
            RegistryKey ieKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Internet Explorer\\", false);

            if (ieKey != null)
            {
                try
                {
                    version = "";
                    if ((ieKey.GetValue("svcVersion") != null))
                    {
                        version = ieKey.GetValue("svcVersion") as string;
                    }
                    else if ((ieKey.GetValue("Version") != null))
                    {
                        version = ieKey.GetValue("Version") as string;
                    }
                    ieKey.Close();
                }
                catch (Exception)
                {
                }

                if (!string.IsNullOrEmpty(version) && version.Contains("."))
                {
                    version = version.Substring(0, version.IndexOf("."));
                    int.TryParse(version, out mainVersion);
                }
            }

            return mainVersion;
        }

		private static void SetMailWasherEmbeddedOptions(int ver)
		{
			// Set MailWasher embedded options. We needs admin permissions to write on LocalMachine
			// https://msdn.microsoft.com/en-us/library/ee330730.aspx
			try
			{
				RegistryKey embeddedOptionsLm = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Internet Explorer\\Main\\FeatureControl\\FEATURE_BROWSER_EMULATION\\", true);
				RegistryKey embeddedOptionsCu = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE\\Microsoft\\Internet Explorer\\Main\\FeatureControl\\FEATURE_BROWSER_EMULATION\\");
				if (embeddedOptionsLm != null)
				{
					// Check available browser versions
					// https://msdn.microsoft.com/en-us/library/ee330730.aspx
					switch (ver)
					{
						case 8: // Internet Explorer 8. Renders everything in IE8 Standards mode.
							embeddedOptionsLm.SetValue("MailWasher.exe", 8000);
							embeddedOptionsLm.SetValue("MailWasherPro.exe", 8000);
							embeddedOptionsCu.SetValue("MailWasher.exe", 8000);
							embeddedOptionsCu.SetValue("MailWasherPro.exe", 8000);
							break;
						case 9: // Internet Explorer 9. Renders everything in IE9 Standards mode.
							embeddedOptionsLm.SetValue("MailWasher.exe", 9000);
							embeddedOptionsLm.SetValue("MailWasherPro.exe", 9000);
							embeddedOptionsCu.SetValue("MailWasher.exe", 9000);
							embeddedOptionsCu.SetValue("MailWasherPro.exe", 9000);
							break;
						case 10:	// Internet Explorer 10. Renders everything in IE10 Standards mode.
							embeddedOptionsLm.SetValue("MailWasher.exe", 10000);
							embeddedOptionsLm.SetValue("MailWasherPro.exe", 10000);
							embeddedOptionsCu.SetValue("MailWasher.exe", 10000);
							embeddedOptionsCu.SetValue("MailWasherPro.exe", 10000);
							break;
						case 11:    // Internet Explorer 11. Renders everything in IE11 Standards mode.
							embeddedOptionsLm.SetValue("MailWasher.exe", 11000);
							embeddedOptionsLm.SetValue("MailWasherPro.exe", 11000);
							embeddedOptionsCu.SetValue("MailWasher.exe", 11000);
							embeddedOptionsCu.SetValue("MailWasherPro.exe", 11000);
							break;
						default:
							embeddedOptionsLm.SetValue("MailWasher.exe", 11000);
							embeddedOptionsLm.SetValue("MailWasherPro.exe", 11000);
							embeddedOptionsCu.SetValue("MailWasher.exe", 11000);
							embeddedOptionsCu.SetValue("MailWasherPro.exe", 11000);
							break;
					}

					embeddedOptionsLm.Close();
				}
			}
			catch (Exception)
			{
			}
		}
	}
}
