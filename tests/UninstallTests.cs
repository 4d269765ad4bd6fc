/*
 * Drives "-u" in a live X session with xdotool. The test waits for the question window and checks
 * that the three mwp_ cache files are already gone. It then answers with a key and checks whether
 * the user data folder and CustomDateFilesPath.dat remain.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace InstallerCleanup.Tests
{
	public class UninstallTests
	{
		private static string XDoTool(params string[] args)
		{
			using (var process = Process.Start(new ProcessStartInfo("xdotool", args) { RedirectStandardOutput = true, RedirectStandardError = true }))
			{
				var output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return output;
			}
		}

		/// <summary>Waits for the question box, shown over the program's hidden form of the same title, and focuses it.</summary>
		private static void WaitForQuestion()
		{
			string[] windows = null;
			// Polls up to 200 times at 100 ms, about 20 seconds, until at least two visible
			// windows match the exact title.
			for (var i = 0; i < 200 && (windows == null || windows.Length < 2); i++)
			{
				Thread.Sleep(100);
				windows = XDoTool("search", "--onlyvisible", "--name", "^MailWasherPro$").Split('\n', System.StringSplitOptions.RemoveEmptyEntries);
			}

			Assert.True(windows.Length >= 2, "the question was not shown");
			// The window with the largest numeric id is the one focused.
			XDoTool("windowfocus", "--sync", windows.Max(w => long.Parse(w)).ToString());
		}

		[Theory]
		[InlineData("n", false)]
		[InlineData("Return", true)]
		public void UninstallDeletesTheNamedCachesAndTheUserDataUnlessKept(string key, bool kept)
		{
			using (var box = new Sandbox())
			{
				var cache = Path.Combine(box.UserDir, "cache");
				foreach (var name in new[] { "mwp_conv.dat", "mwp_exw.dat", "mwp_inw.dat", "other.dat" })
				{
					box.Write(Path.Combine(cache, name), "data");
				}

				var custom = box.Write(Path.Combine(Sandbox.CommonDir, "CustomDateFilesPath.dat"), Path.Combine(box.Root, "custom") + "\n");

				using (var process = box.Start("-u"))
				{
					try
					{
						WaitForQuestion();
						Assert.Equal(new[] { "other.dat" }, Directory.GetFiles(cache).Select(Path.GetFileName));
						// "n" leads to the data being deleted; "Return" leads to it being kept.
						XDoTool("key", key);
						Assert.True(process.WaitForExit(30000));
					}
					finally
					{
						// Killing in finally stops a failed assertion from leaving the program
						// running after the sandbox is disposed.
						if (!process.HasExited)
						{
							process.Kill(true);
						}
					}
				}

				Assert.Equal(kept, Directory.Exists(box.UserDir));
				Assert.Equal(kept, File.Exists(custom));
			}
		}
	}
}
