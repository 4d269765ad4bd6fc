using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InstallerCleanup.Tests
{
	/// <summary>
	/// A fresh HOME and registry for runs of InstallerCleanup.exe under mono, as the installer runs it.
	/// Dispose removes the temp folder and only those shared files and folders that the test made.
	/// </summary>
	public sealed class Sandbox : IDisposable
	{
		public const string CommonRoot = "/usr/share/Fenrorex";
		public const string CommonDir = CommonRoot + "/MailWasher";
		public const string TrialFile = "/ftm31.dat";
		public const string AllUsersShortcut = "/etc/xdg/autostart/MailWasherPro.lnk";
		public const string UserShortcut = "/MailWasherPro.lnk";

		public static readonly string Exe = typeof(Sandbox).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "InstallerCleanupExe").Value;

		public readonly string Root = Directory.CreateTempSubdirectory("installercleanup").FullName;
		public readonly Dictionary<string, string> Environment = new Dictionary<string, string>();
		private readonly List<string> shared = new List<string> { TrialFile, AllUsersShortcut, UserShortcut };
		private readonly bool madeCommonRoot = !Directory.Exists(CommonRoot);

		public Sandbox()
		{
			Directory.CreateDirectory(UserDir);
			Directory.CreateDirectory(CommonDir);
			File.Delete(TrialFile);
		}

		public string UserDir => Path.Combine(Root, ".config", "Fenrorex", "MailWasher");

		public string PinnedDir => Path.Combine(Root, ".config", "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned", "TaskBar");

		/// <summary>Writes a file; one outside the temp folder is removed again by Dispose.</summary>
		public string Write(string path, string text)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text);
			if (!path.StartsWith(Root + "/"))
			{
				shared.Add(path);
			}

			return path;
		}

		/// <summary>Puts a program of this name first on PATH; it writes its arguments, a line each, to the file given back.</summary>
		public string FakeProgram(string name)
		{
			var written = Path.Combine(Root, name + ".args");
			var program = Write(Path.Combine(Root, "bin", name), "#!/bin/sh\nprintf '%s\\n' \"$@\" > " + written + ".part && mv " + written + ".part " + written + "\n");
			File.SetUnixFileMode(program, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
			Environment["PATH"] = Path.GetDirectoryName(program) + ":" + System.Environment.GetEnvironmentVariable("PATH");
			return written;
		}

		/// <summary>The lines of a file that a started program writes, once it is there, or null after the given tenths of a second.</summary>
		public static string[] WaitForLines(string file, int tenths)
		{
			for (var i = 0; i < tenths && !File.Exists(file); i++)
			{
				Thread.Sleep(100);
			}

			return File.Exists(file) ? File.ReadAllLines(file) : null;
		}

		public Process Start(params string[] args)
		{
			var info = new ProcessStartInfo("mono") { WorkingDirectory = Root, RedirectStandardOutput = true, RedirectStandardError = true };
			info.ArgumentList.Add(Exe);
			args.ToList().ForEach(info.ArgumentList.Add);
			info.Environment["HOME"] = Root;
			info.Environment["MONO_REGISTRY_PATH"] = Path.Combine(Root, "lm");
			info.Environment["MONO_IOMAP"] = "all";
			info.Environment.Remove("XDG_CONFIG_HOME");
			info.Environment.Remove("XDG_DATA_HOME");
			foreach (var item in Environment)
			{
				info.Environment[item.Key] = item.Value;
			}

			return Process.Start(info);
		}

		/// <summary>Runs the program to its end and gives back what it printed.</summary>
		public string Run(params string[] args)
		{
			using (var process = Start(args))
			{
				var output = process.StandardOutput.ReadToEndAsync();
				var error = process.StandardError.ReadToEndAsync();
				if (!process.WaitForExit(60000))
				{
					process.Kill(true);
					Assert.Fail("InstallerCleanup " + string.Join(" ", args) + " did not end");
				}

				return output.Result + error.Result;
			}
		}

		/// <summary>The values file of a registry key as Mono keeps it: a folder a key, in lower case.</summary>
		public string ValuesFile(bool machine, string key)
		{
			var hive = machine ? Path.Combine(Root, "lm", "LocalMachine") : Path.Combine(Root, ".mono", "registry", "CurrentUser");
			return Path.Combine(hive, key.ToLowerInvariant().Replace('\\', '/'), "values.xml");
		}

		public void SetValue(bool machine, string key, string name, string value)
		{
			var file = ValuesFile(machine, key);
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			var values = new XElement("values");
			if (name != null)
			{
				values.Add(new XElement("value", new XAttribute("name", name), new XAttribute("type", "string"), value));
			}

			values.Save(file);
		}

		public string GetValue(bool machine, string key, string name)
		{
			var file = ValuesFile(machine, key);
			return File.Exists(file) ? XElement.Load(file).Elements("value").Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).SingleOrDefault() : null;
		}

		public void Dispose()
		{
			Directory.Delete(Root, true);
			shared.ForEach(File.Delete);
			if (madeCommonRoot && Directory.Exists(CommonRoot))
			{
				Directory.Delete(CommonRoot, true);
			}
		}
	}
}
