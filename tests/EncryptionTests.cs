/*
 * Checks that a registration text survives EncryptRegKey then DecryptRegKey, and that
 * DecryptRegKey gives null for Encrypt output and for text that is not base64.
 */
using UninstallFeedback;
using Xunit;

namespace InstallerCleanup.Tests
{
	public class EncryptionTests
	{
		[Fact]
		public void RegKeyRoundTripsAndForeignOrBrokenTextGivesNull()
		{
			Assert.Equal("Ann;Lee;ann@example.com;x", Encryption.DecryptRegKey(Encryption.EncryptRegKey("Ann;Lee;ann@example.com;x")));
			Assert.Null(Encryption.DecryptRegKey(Encryption.Encrypt("Ann;Lee;ann@example.com;x")));
			Assert.Null(Encryption.DecryptRegKey("not base64!"));
		}
	}
}
