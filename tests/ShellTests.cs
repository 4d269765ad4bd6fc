/*
 * Exercises the shortcut and cleanup commands. "-pu" stores startup and desktop choices in
 * InstallerOptions and deletes logs. "-i" moves or deletes the all-users startup shortcut as
 * stored. "-un" and "-patch" remove the two main pinned shortcuts. "-rmw" starts the main
 * executable through explorer.exe, found first on PATH.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace InstallerCleanup.Tests
{
	public class ShellTests
	{
		/// <summary>
		/// Names are sorted so that comparisons do not depend on directory listing order.
		/// </summary>
		private static string[] Names(string folder) => Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n).ToArray();

		/// <summary>
		/// Builds a logs folder, a crash file mwpstart.dat and three pinned shortcuts, of which
		/// only "Other.lnk" belongs to no main program.
		/// </summary>
		private static void MakeLogsAndPins(Sandbox box)
		{
			box.Write(Path.Combine(box.UserDir, "logs", "today.log"), "log");
			box.Write(Path.Combine(box.UserDir, "mwpstart.dat"), "crash");
			foreach (var name in new[] { "MailWasher.lnk", "MailWasherPro.lnk", "Other.lnk" })
			{
				box.Write(Path.Combine(box.PinnedDir, name), "link");
			}
		}

		[Fact]
		public void PreUninstallStoresWhichShortcutsExistAndRemovesLogs()
		{
			using (var box = new Sandbox())
			{
				MakeLogsAndPins(box);
				box.Write(Sandbox.AllUsersShortcut, "link");

				box.Run("-pu");

				// Even with the all-users startup shortcut present, both options are stored as
				// False.
				Assert.Equal(new[] { "startup=False", "desktop=False" }, File.ReadAllLines(Path.Combine(box.UserDir, "InstallerOptions")));
				Assert.False(Directory.Exists(Path.Combine(box.UserDir, "logs")));
				Assert.False(File.Exists(Path.Combine(box.UserDir, "mwpstart.dat")));
			}
		}

		[Theory]
		[InlineData("False", null)]
		[InlineData("True", Sandbox.UserShortcut)]
		public void InstallMovesOrRemovesTheAllUsersStartupShortcutAsStored(string startup, string movedTo)
		{
			using (var box = new Sandbox())
			{
				var options = box.Write(Path.Combine(box.UserDir, "InstallerOptions"), "startup=" + startup + "\ndesktop=True\n");
				box.Write(Sandbox.AllUsersShortcut, "link");

				box.Run("-i");

				Assert.False(File.Exists(Sandbox.AllUsersShortcut));
				// "startup=True" moves the shortcut to UserShortcut; "False" deletes it. In both
				// cases the options file is removed.
				Assert.Equal(movedTo != null, File.Exists(Sandbox.UserShortcut));
				Assert.False(File.Exists(options));
			}
		}

		[Theory]
		[InlineData("-un")]
		[InlineData("-patch")]
		public void UnpinRemovesOnlyTheMainProgramsPinnedShortcuts(string command)
		{
			using (var box = new Sandbox())
			{
				MakeLogsAndPins(box);

				box.Run(command);

				Assert.Equal(new[] { "Other.lnk" }, Names(box.PinnedDir));
				// Only "-patch" also deletes mwpstart.dat.
				Assert.Equal(command == "-patch", !File.Exists(Path.Combine(box.UserDir, "mwpstart.dat")));
			}
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void RunMainProgramStartsItsExeThroughExplorer(bool exeThere)
		{
			using (var box = new Sandbox())
			{
				var app = Path.Combine(box.Root, "app");
				Directory.CreateDirectory(app);
				if (exeThere)
				{
					box.Write(Path.Combine(app, "MailWasherPro.exe"), "exe");
				}

				var started = box.FakeProgram("explorer.exe");
				// The user key's Path value points at the app folder where the executable is
				// looked for.
				box.SetValue(false, @"SOFTWARE\Fenrorex\MailWasherPro", "Path", app);

				box.Run("-rmw");

				// Without the executable, nothing should start, so the wait is only half a second
				// (5 tenths) before expecting null.
				Assert.Equal(exeThere ? new[] { Path.Combine(app, "MailWasherPro.exe") } : null, Sandbox.WaitForLines(started, exeThere ? 50 : 5));
			}
		}
	}
}
