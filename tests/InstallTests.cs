/*
 * Runs "-i" in a sandbox and checks its effects on settings, accounts, the trial record, a service
 * and the user data folder. The first test covers the update settings, the IMAP cache, the trial
 * record and the service. The second checks when an existing trial record is kept. The third
 * checks that a custom data folder receives the log and that redirect.dat is rewritten.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using UninstallFeedback;
using Xunit;

namespace InstallerCleanup.Tests
{
	public class InstallTests
	{
		private const string MasterKey = @"SOFTWARE\Fenrorex\MailWasherPro";

		[Fact]
		public void InstallMigratesUpdateSettingsDisablesImapCacheAndWritesTrialRecord()
		{
			using (var box = new Sandbox())
			{
				box.Write(Path.Combine(box.UserDir, "GeneralSettings.xml"), "<GeneralSettings><Updates><CheckFrequency>7</CheckFrequency><DownloadPath>/downloads</DownloadPath></Updates></GeneralSettings>");
				var updater = box.Write(Path.Combine(Sandbox.CommonDir, "updater.ini"), "[General]\nCheckFrequency=1\nDownloadsFolder=C:\\old\nServer=updates\n");
				var accounts = box.Write(Path.Combine(box.UserDir, "Accounts.xml"), "<AccountList><Account DownloadReadEmails=\"false\"><IncomingServer Type=\"IMAP\" /></Account><Account DownloadReadEmails=\"false\"><IncomingServer Type=\"POP3\" /></Account></AccountList>");
				var serviceArgs = box.FakeProgram("sc");

				box.Run("-i");

				// Sorting keeps "[General]" first and orders the rest, so only content is
				// compared: CheckFrequency goes from 1 to 7, DownloadsFolder takes "/downloads",
				// and Server is left as it was.
				Assert.Equal(new[] { "[General]", "CheckFrequency=7", "DownloadsFolder=/downloads", "Server=updates" }, File.ReadAllLines(updater).OrderBy(l => l != "[General]").ThenBy(l => l));
				// Only the IMAP account gains Cache="false"; the POP3 account has no Cache
				// attribute, read as null.
				Assert.Equal(new[] { "false", null }, XElement.Load(accounts).Elements("Account").Select(a => (string)a.Attribute("Cache")));

				// The registry value w5m and the single line of the trial file must hold the same
				// encrypted record.
				var record = box.GetValue(true, MasterKey, "w5m");
				Assert.Equal(record, File.ReadAllLines(Sandbox.TrialFile).Single());
				var parts = Encryption.Decrypt(record).Split(';');
				Assert.Equal("7.12.41", parts[0]);
				// Parse throws, failing the test, if the second field is not an invariant-culture
				// date.
				DateTime.Parse(parts[1], CultureInfo.InvariantCulture);
				Assert.Equal("Install completed successfully", File.ReadAllLines(Path.Combine(box.UserDir, "installer.log")).Last());
				// The fake sc writes its arguments to a file, so the test waits up to 5 seconds
				// (50 tenths) for them to appear.
				Assert.Equal(new[] { "config", "WPFFontCache_v0400", "start=", "auto" }, Sandbox.WaitForLines(serviceArgs, 50));
			}
		}

		[Theory]
		[InlineData("7.11.9", true)]
		[InlineData("7.12.0", false)]
		public void InstallReplacesOnlyATrialRecordOfAnOlderVersion(string version, bool replaced)
		{
			using (var box = new Sandbox())
			{
				// The planted record is for the given version: "7.11.9" is replaced by a "7.12.41"
				// record, while "7.12.0" is kept unchanged.
				var old = Encryption.Encrypt(version + ";01/01/2020 00:00:00");
				File.WriteAllText(Sandbox.TrialFile, old + "\n");

				box.Run("-i");

				var record = File.ReadAllLines(Sandbox.TrialFile).Single();
				Assert.Equal(record, box.GetValue(true, MasterKey, "w5m"));
				// Replacement is detected by the file line differing from the planted text.
				Assert.Equal(replaced, record != old);
				Assert.StartsWith(replaced ? "7.12.41;" : version + ";01/01/2020", Encryption.Decrypt(record));
			}
		}

		[Fact]
		public void CustomUserFolderRedirectsTheUserDataFolder()
		{
			using (var box = new Sandbox())
			{
				var custom = Path.Combine(box.Root, "custom");
				Directory.CreateDirectory(Path.Combine(custom, "Bob"));
				// The folder named in CustomDateFilesPath.dat, combined with the last part of the
				// path in redirect.dat, gives custom/Bob, where the log is expected.
				box.Write(Path.Combine(Sandbox.CommonDir, "CustomDateFilesPath.dat"), custom + "\n");
				var redirect = box.Write(Path.Combine(box.UserDir, "redirect.dat"), "C:\\Users\\Bob\\Data\\Bob\n");

				box.Run("-i");

				var log = File.ReadAllLines(Path.Combine(custom, "Bob", "installer.log"));
				Assert.Equal("Install completed successfully", log.Last());
				Assert.DoesNotContain("Setting MailWasher custom data directory security permissions for users", log);
				// The default user folder must get no log when the data is redirected.
				Assert.False(File.Exists(Path.Combine(box.UserDir, "installer.log")));
				Assert.Equal("Bob", File.ReadAllText(redirect).Trim());
			}
		}
	}
}
