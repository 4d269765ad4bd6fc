/*
 * Runs the program with "-che" in a fresh sandbox and checks that the browser-emulation value for
 * both executables, under both the machine and the user hive, follows the installed browser
 * version read from svcVersion.
 */
using Xunit;

namespace InstallerCleanup.Tests
{
	public class CheckIeTests
	{
		private const string Emulation = @"SOFTWARE\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION";

		[Theory]
		[InlineData("9.11.19041.0", "9000")]
		[InlineData(null, "11000")]
		public void EmulationFollowsTheInstalledIeVersion(string version, string expected)
		{
			using (var box = new Sandbox())
			{
				if (version != null)
				{
					box.SetValue(true, @"SOFTWARE\Microsoft\Internet Explorer", "svcVersion", version);
				}

				// Both emulation keys are created with no values before the run.
				box.SetValue(true, Emulation, null, null);
				box.SetValue(false, Emulation, null, null);

				box.Run("-che");

				foreach (var machine in new[] { true, false })
				{
					Assert.Equal(expected, box.GetValue(machine, Emulation, "MailWasher.exe"));
					Assert.Equal(expected, box.GetValue(machine, Emulation, "MailWasherPro.exe"));
				}
			}
		}
	}
}
