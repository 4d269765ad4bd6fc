using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace UninstallFeedback
{
	/// <summary>
	/// This class uses a symmetric key algorithm (Rijndael/AES) to encrypt and 
	/// decrypt data.
	/// </summary>
	public class Encryption
	{
		/// <summary>
		/// Each password is a separate key. A value can only be decrypted with the password that
		/// encrypted it.
		/// </summary>
		private static string encryptionPassword = "ENCRYPTION_PASSWORD_PLACEHOLDER";
		private static string trialKeyEncryption = "TRIAL_KEY_PASSWORD_PLACEHOLDER";
		private static string regKeyEncryption = "REG_KEY_PASSWORD_PLACEHOLDER";

		/// <summary>
		/// Encrypt and Decrypt share this salt. Changing it makes existing files unreadable.
		/// </summary>
		private static byte[] salt = new byte[] {0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A, 0x0B, 0x0C}; // placeholder

		// Encrypt a string using the default password. Return a encrypted string
		public static string Encrypt(string clearText)
		{
			return Encrypt(clearText, encryptionPassword);
		}

		/// <summary>
		/// Encrypt a trial key
		/// </summary>
		/// <param name="key">The plain text key</param>
		/// <returns>Encrypted text</returns>
		public static String EncryptTrialKey(String key)
		{
			return Encrypt(key, trialKeyEncryption);
		}

		public static String EncryptRegKey(String key)
		{
			return Encrypt(key, regKeyEncryption);
		}

		/// <summary>
		/// Encrypts a string
		/// </summary>
		/// <param name="clearText">Plain text</param>
		/// <param name="password">Password</param>
		/// <returns>Encrypted text</returns>
		public static string Encrypt(string clearText, string password)
		{
			// UTF-16 bytes, e.g. "ab" gives 4 bytes. Decrypt must decode with Encoding.Unicode as
			// well.
			byte[] clearBytes = System.Text.Encoding.Unicode.GetBytes(clearText);

			PasswordDeriveBytes pdb = new PasswordDeriveBytes(password, salt);

			// The key (first 32 bytes) and IV (next 16) come from one PasswordDeriveBytes in that
			// order. Decrypt must request the same sizes in the same order, or it derives
			// different values.
			byte[] encryptedBytes = Encrypt(clearBytes, pdb.GetBytes(32), pdb.GetBytes(16));

			return Convert.ToBase64String(encryptedBytes);
		}

		/// <summary>
		/// This internal function is the heart of the encryption mechanism.  It takes 
		/// some data, the encryption key and initialization vector and returns encrypted
		/// data.
		/// </summary>
		/// <param name="clearData">Plain text</param>
		/// <param name="Key">Key</param>
		/// <param name="IV">Initialization vector</param>
		/// <returns>Encrypted bytes</returns>
		private static byte[] Encrypt(byte[] clearData, byte[] Key, byte[] IV)
		{
			MemoryStream ms = new MemoryStream();

			Rijndael alg = Rijndael.Create();
			alg.Key = Key;
			alg.IV = IV;
			CryptoStream cs = new CryptoStream(ms, alg.CreateEncryptor(), CryptoStreamMode.Write);
			cs.Write(clearData, 0, clearData.Length);
			// Closing flushes the final padded block, so the MemoryStream must be read only after
			// Close. With PKCS7 padding, 4 bytes become one 16-byte block.
			cs.Close();
			byte[] encryptedData = ms.ToArray();
			return encryptedData;
		}

		/// <summary>
		/// This internal function is the heart of the decryption mechanism.  It takes 
		/// some encrypted data, the encryption key and initialization vector and returns
		/// decrypted data.
		/// </summary>
		/// <param name="cipherData">Encrypted bytes</param>
		/// <param name="Key">Key</param>
		/// <param name="IV">Initialization vector</param>
		/// <returns>Decrypted bytes</returns>
		private static byte[] Decrypt(byte[] cipherData, byte[] Key, byte[] IV)
		{
			MemoryStream ms = new MemoryStream();

			Rijndael alg = Rijndael.Create();

			alg.Key = Key;
			alg.IV = IV;
			CryptoStream cs = new CryptoStream(ms, alg.CreateDecryptor(), CryptoStreamMode.Write);

			cs.Write(cipherData, 0, cipherData.Length);

			// Close checks the padding, so a wrong key or corrupt data usually throws here.
			cs.Close();

			byte[] decryptedData = ms.ToArray();

			return decryptedData;
		}

		/// <summary>
		/// Decrypts an encrypted string. Calls the overloaded Decrypt function
		/// </summary>
		/// <param name="cipherText">Encrypted text</param>
		/// <returns>Decrypted text</returns>
		public static string Decrypt(string cipherText)
		{
			return Decrypt(cipherText, encryptionPassword);
		}

		/// <summary>
		/// Decrypts a string
		/// </summary>
		/// <param name="cipherText">Encrypted text</param>
		/// <param name="password">Password</param>
		/// <returns>Decrypted text, or null if it cannot be decrypted</returns>
		public static string Decrypt(string cipherText, string password)
		{
      try
      {
				byte[] cipherBytes = Convert.FromBase64String(cipherText);

				PasswordDeriveBytes pdb = new PasswordDeriveBytes(password, salt);

				byte[] decryptedBytes = Decrypt(cipherBytes, pdb.GetBytes(32), pdb.GetBytes(16));

				return System.Text.Encoding.Unicode.GetString(decryptedBytes);


      }
      catch (Exception)
      {
	      // Bad Base64, a wrong password or bad padding all return null. Callers must handle null.
	      return null;
      }

		}

		/// <summary>
		/// Decrypt a trial key
		/// </summary>
		/// <param name="cipherText">The encrypted text</param>
		/// <returns>Decrypted text</returns>
		public static String DecryptTrialKey(String cipherText)
		{
			return Decrypt(cipherText, trialKeyEncryption);
		}

	  public static String DecryptRegKey(String cipherText)
    {
      return Decrypt(cipherText, regKeyEncryption);
    }

		public static string GetArgumentString()
		{
			var now = DateTime.Now;
			// Seconds and milliseconds are removed, e.g. 10:42:37.512 becomes 10:42:00.000, so the
			// string stays the same within a minute. The date is formatted in the current culture.
			now = now.Subtract(new TimeSpan(0, 0, 0, now.Second, now.Millisecond));
			var argumentBytes = Encoding.ASCII.GetBytes("ARGUMENT_SECRET_PLACEHOLDER" + now);
			return Convert.ToBase64String(argumentBytes);
		}

	}
}
