/*
 * Collects uninstall feedback in a WPF window and posts it as a form-encoded HTTP POST through
 * native request functions. The constructor first resolves a possibly redirected per-user data
 * folder, then reads and decrypts a key file into a registration dictionary and prefills the
 * reply-to box with its email. Send builds the request body from the controls and that dictionary
 * on the UI thread, then hands it to a thread-pool worker. The worker performs the blocking native
 * request and marshals back to the dispatcher, which closes the window on success or restores the
 * controls and shows an error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace UninstallFeedback
{
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Keys for regInfo, each holding one field parsed from the key file; a field that the file
		/// lacks is simply absent from the dictionary.
		/// </summary>
		private enum RegistrationComponents
		{
			Key,
			FirstName,
			LastName,
			Email,
			Start,
			End,
			Pregen
		};

		// Common folder
		public readonly static string MWPCommonAppDataDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + Path.DirectorySeparatorChar + "Fenrorex" + Path.DirectorySeparatorChar + "MailWasher";
		// User profile folder
		public static string MWPUserAppDataDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + Path.DirectorySeparatorChar + "Fenrorex" + Path.DirectorySeparatorChar + "MailWasher";

		/// <summary>
		/// Machine-wide key file, read by GetRegistrationData only when the per-user key file does
		/// not exist.
		/// </summary>
		private static readonly string RegistrationFile = MWPCommonAppDataDirectory + Path.DirectorySeparatorChar + "key.file";
		/// <summary>
		/// Per-user key file; it is not readonly because CheckUserDataFolder repoints it when a
		/// redirect is found.
		/// </summary>
		private static string UserRegistrationFile = MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "key.file";

		// Files for custom user folder
		private static readonly string customUserDirectoryFile = MWPCommonAppDataDirectory + Path.DirectorySeparatorChar + "CustomDateFilesPath.dat";
		/// <summary>
		/// First line names the per-user folder under the custom base path; CheckUserDataFolder may
		/// rewrite it to its last path segment only.
		/// </summary>
		private static readonly string currentUserDirectoryFile = MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "redirect.dat";

		private bool isServerReady;
		/// <summary>
		/// Set true by PostHTTP on a non-empty response, or by WaitSendThread when its state is not
		/// a string, and read on the UI thread after the worker finishes.
		/// </summary>
		private bool sendSuccess;
		
		private ManualResetEvent serverStartedEvent = new ManualResetEvent(false);
		private ManualResetEvent serverReadyEvent = new ManualResetEvent(false);
		private ManualResetEvent emailSent = new ManualResetEvent(false);

		/// <summary>
		/// Filled once at construction; it is an empty dictionary when no key file exists, which
		/// CreatePostBody reports as "trial".
		/// </summary>
		private Dictionary<RegistrationComponents, string> regInfo;

		/// <summary>
		/// CheckUserDataFolder may change UserRegistrationFile, so it must run before
		/// GetRegistrationData reads that path.
		/// </summary>
		public MainWindow()
		{
			InitializeComponent();

			// Check for a custom appdata path
			CheckUserDataFolder();
			regInfo = GetRegistrationData();

			// Set email reply to address
			if (regInfo.ContainsKey(RegistrationComponents.Email))
			{
				// Email is only present when the decrypted registration line had at least four
				// fields.
				TxtBxReplyTo.Text = regInfo[RegistrationComponents.Email];
			}
		}

		/// <summary>
		/// Stateful native request builder: PostHTTP clears headers and body, sets content type,
		/// URL, method, body and encoding, then makes the request and copies out the response.
		/// </summary>
		[DllImport("mwreq.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
		private extern static void MWReqAddHeader([MarshalAs(UnmanagedType.LPStr)] string name, [MarshalAs(UnmanagedType.LPStr)] string value);

		[DllImport("mwreq.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
		private extern static void MWReqClearHeaders();

		[DllImport("mwreq.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
		private extern static void MWReqClearBody();

		[DllImport("mwreq.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
		private extern static void MWReqSetContentType([MarshalAs(UnmanagedType.LPStr)] string contentType);

		[DllImport("mwreq.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
		private extern static void MWReqSetBody([MarshalAs(UnmanagedType.LPStr)] string body);

		[DllImport("mwreq.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
		private extern static void MWReqSetUrl([MarshalAs(UnmanagedType.LPStr)] string Url);

		[DllImport("mwreq.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
		private extern static void MWReqSetMethod([MarshalAs(UnmanagedType.LPStr)] string method);

		/// <summary>
		/// PostHTTP treats -1 as failure and reads the response only for any other result.
		/// </summary>
		[DllImport("mwreq.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
		private extern static int MWReqMakeRequest();

		/// <summary>
		/// Fills the caller's buffer up to strlen bytes; PostHTTP trims the unused trailing NULs.
		/// </summary>
		[DllImport("mwreq.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
		private extern static void MWReqGetResponse(byte[] response, int strlen);

		[DllImport("mwreq.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
		private extern static void MWReqSetEncoding([MarshalAs(UnmanagedType.LPStr)] string encoding);

		private void mailAPI_APIServerReady(object sender, TimeSpan readyTimeSpan)
		{
			// Records readiness and signals serverReadyEvent for any thread waiting on it.
			isServerReady = true;
			serverReadyEvent.Set();
		}

		private void BtnCancel_Click(object sender, RoutedEventArgs e)
		{

			this.Close();

		}

		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			base.OnClosing(e);
		}

		private void BtnSend_Click(object sender, RoutedEventArgs e)
		{
			isServerReady = true;
			// Disabling Send keeps a second click from queuing another post while one is in
			// flight.
			BtnSend.IsEnabled = false;

			if (isServerReady)
			{
				GrdSendingProgress.Visibility = Visibility.Visible;
				PrgBarSending.IsIndeterminate = true;

				// Post the feedback on a worker thread
				string postBody = CreatePostBody();

				ThreadPool.QueueUserWorkItem(WaitSendThread, postBody);
			}
		}

		/// <summary>
		/// Runs on the thread pool so the blocking native request does not freeze the UI;
		/// Dispatcher.Invoke is needed because closing the window and resetting controls must
		/// happen on the UI thread.
		/// </summary>
		private void WaitSendThread(object o)
		{
			if (o is string)
      {
        PostHTTP((string)o);
      }
			else
      {
        // A non-string state counts as success without posting anything.
        sendSuccess = true;
      }
				

			// Make sure the send completed successfully before closing the dialogue.
			// Otherwise the sendSuccess variable may be read as false
			this.Dispatcher.Invoke(new Action(() =>
			{
				if (sendSuccess)
				{
					this.Close();
				}
				else
				{
					// Restores Send and hides the progress grid so the user can retry or cancel.
					BtnSend.IsEnabled = true;
					PrgBarSending.IsIndeterminate = false;
					GrdSendingProgress.Visibility = Visibility.Collapsed;

					MessageBox.Show(this, "Sorry, a problem has occurred when trying to send feedback", this.Title);
				}
			}));
		}
	
	  /// <summary>
	  /// When the machine-wide custom path file exists, its first line is a base folder; the
	  /// per-user redirect file's first line names a folder, which is reduced to its last
	  /// backslash-separated segment, saved back in that form, and appended to the base. Example:
	  /// base "D:\Data" and redirect "C:\Old\User1" rewrite the redirect to "User1" and set the
	  /// user directory to "D:\Data\User1".
	  /// </summary>
	  private void CheckUserDataFolder()
	  {
	    if (File.Exists(customUserDirectoryFile))
	    {
	      string path;
	      string folder = null;

	      using (StreamReader sr = new StreamReader(customUserDirectoryFile))
	      {
	        path = sr.ReadLine() + Path.DirectorySeparatorChar;
	      }
	        
        if (File.Exists(currentUserDirectoryFile))
	      {
	        using (StreamReader sr2 = new StreamReader(currentUserDirectoryFile))
	        {
            // Get the previous folder name
	          folder = sr2.ReadLine();
	        }

	        if (!string.IsNullOrEmpty(folder))
	        {
	          // Only backslash is treated as a separator; a name without one is used as is and the
	          // file is not rewritten.
	          int index = folder.LastIndexOf('\\');
	          if (index > -1)
	          {
	            folder = folder.Substring(index + 1);
	            using (StreamWriter sw = new StreamWriter(currentUserDirectoryFile))
	            {
	              sw.WriteLine(folder);
	            }
	          }
	              
            path += folder;

            // Set the current user data file paths
	          MWPUserAppDataDirectory = path;
	          UserRegistrationFile = MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "key.file";
	        }
	      }
	    }
	  }//end CheckUserDataFolder

	  /// <summary>
	  /// Prefers the per-user key file over the machine-wide one; line one holds the encrypted key,
	  /// line two is skipped, and line three holds an encrypted semicolon-separated list of
	  /// registration fields.
	  /// </summary>
	  private Dictionary<RegistrationComponents, string> GetRegistrationData()
    {
      // Read the key file into its registration components
      Dictionary<RegistrationComponents, string> registration = new Dictionary<RegistrationComponents, string>();

      string keyFileLocation;

      if (File.Exists(UserRegistrationFile))
      {
        keyFileLocation = UserRegistrationFile;
      }
      else
      {
        keyFileLocation = RegistrationFile;
      }
      if (File.Exists(keyFileLocation))
      {
        using (StreamReader sr = new StreamReader(keyFileLocation))
        {
          string encryptedRegKey = sr.ReadLine();
          if (!String.IsNullOrEmpty(encryptedRegKey))
          {
            // DecryptRegKey returns null when decryption fails, so Key can map to null;
            // GetRegValue later turns that into an empty string.
            registration.Add(RegistrationComponents.Key, Encryption.DecryptRegKey(encryptedRegKey));
          }

          encryptedRegKey = sr.ReadLine(); // This is the install date, it is not used here

          encryptedRegKey = sr.ReadLine();
          if (!String.IsNullOrEmpty(encryptedRegKey))
          {
            String registrationDataString = Encryption.DecryptRegKey(encryptedRegKey);
            if (!String.IsNullOrEmpty(registrationDataString))
            {
              String[] registrationData = registrationDataString.Split(';');
              if (registrationData.Length > 1)
              {
                registration.Add(RegistrationComponents.FirstName, registrationData[0]);
                registration.Add(RegistrationComponents.LastName, registrationData[1]);

                // Example: "F;L;m@x;pregen" has four fields ending in "pregen", giving Pregen and
                // Email but no dates; "F;L;m@x;k;s;e" has six fields, giving Start "s", End "e"
                // and Email "m@x".
                if (String.Equals(registrationData[registrationData.Length - 1], "pregen"))
                {
                  registration.Add(RegistrationComponents.Pregen, "true");
                }
                else if (registrationData.Length >= 6)
                {
                  registration.Add(RegistrationComponents.Start, registrationData[4]);
                  registration.Add(RegistrationComponents.End, registrationData[5]);
                }

                // Email is added whenever there are four or more fields, independent of the pregen
                // branch above.
                if (registrationData.Length >= 4)
                {
                  registration.Add(RegistrationComponents.Email, registrationData[2]);
                }
              }

            }
          }

          sr.Close();
        }
      }

      return registration;
    }//end GetRegistrationData

	  /// <summary>
	  /// Maps a missing or null value to an empty string, because Uri.EscapeDataString throws on
	  /// null.
	  /// </summary>
	  private string GetRegValue(RegistrationComponents component)
	  {
	    string value;
	    if (regInfo.TryGetValue(component, out value) && value != null)
	    {
	      return value;
	    }
	    return string.Empty;
	  }

	  private string CreatePostBody()
	  {
      StringBuilder content = new StringBuilder();
      
      content.Append("version=");
      try
      {
        // The file name is resolved relative to the current directory; any failure, such as a
        // missing file or a null version, falls back to "not found".
        FileVersionInfo ver = System.Diagnostics.FileVersionInfo.GetVersionInfo("MailWasherPro.exe");
        string fileVer = ver.ProductVersion;
        // Drops the product version up to and including its first dot, so "7.2.0" becomes "2.0";
        // with no dot, IndexOf gives -1 and the whole version is kept.
        string version = ver.ProductName + " " + fileVer.Substring(fileVer.IndexOf('.') + 1);
        content.Append(Uri.EscapeDataString(version));
      }
      catch (Exception)
      {
        content.Append("not found");
      }
      
      // IsChecked is a nullable bool, so it is compared to true; reply_to is sent only when
      // follow-up is ticked and the box is non-empty.
      if (ChkBxFollowUp.IsChecked == true && !string.IsNullOrEmpty(TxtBxReplyTo.Text))
      {
        content.AppendFormat("&reply_to={0}", Uri.EscapeDataString(TxtBxReplyTo.Text));
      }

      content.Append("&reg_info=");
      if (regInfo == null || regInfo.Count == 0)
      {
        content.Append("trial");
      }
      else
      {
        content.Append("registered");
        content.AppendFormat("&key={0}", Uri.EscapeDataString(GetRegValue(RegistrationComponents.Key)));
        content.AppendFormat("&first_name={0}", Uri.EscapeDataString(GetRegValue(RegistrationComponents.FirstName)));
        content.AppendFormat("&last_name={0}", Uri.EscapeDataString(GetRegValue(RegistrationComponents.LastName)));
        content.AppendFormat("&email={0}", Uri.EscapeDataString(GetRegValue(RegistrationComponents.Email)));
        content.AppendFormat("&start_date={0}", Uri.EscapeDataString(GetRegValue(RegistrationComponents.Start)));
        content.AppendFormat("&end_date={0}", Uri.EscapeDataString(GetRegValue(RegistrationComponents.End)));
      }
      
      if (!string.IsNullOrEmpty(TxtBxOtherSpecify.Text))
      {
        content.AppendFormat("&other={0}", Uri.EscapeDataString(TxtBxOtherSpecify.Text));
      }

      return content.ToString();
	  }

	  /// <summary>
	  /// Success requires a result other than -1 and a response with non-NUL content; exceptions,
	  /// such as mwreq.dll failing to load, are swallowed and leave sendSuccess unchanged.
	  /// </summary>
	  private void PostHTTP(String content)
    {
      if (content != null)
      {
        try
        {
          MWReqClearHeaders();
          MWReqClearBody();

          MWReqSetContentType("application/x-www-form-urlencoded");
          MWReqSetUrl("https://survey.example/survey/mwpro20xx");
          MWReqSetMethod("POST");

          MWReqSetBody(content);
          MWReqSetEncoding("utf-8");

          int requestResult = MWReqMakeRequest();
          if (requestResult != -1)
          {
            int bufferSize = 4096; // Should be large enough for any call
            byte[] buffer = new byte[bufferSize];
            MWReqGetResponse(buffer, bufferSize);
            // The response is decoded as ASCII and its trailing NULs are trimmed, so an untouched
            // buffer yields an empty string.
            String response = Encoding.ASCII.GetString(buffer).TrimEnd('\0');
            if ((response.Length > 0) && !String.IsNullOrEmpty(response))
            {
              sendSuccess = true;
            }
          }
        }
        catch (Exception)
        {
          // Couldn't connect, so return nothing   
        }


      }
    }

    /// <summary>
    /// Matches the RemoteCertificateValidationCallback signature and accepts a certificate only
    /// when there are no SSL policy errors.
    /// </summary>
    private static bool ValidateRemoteCertificate(
        object sender,
        X509Certificate certificate,
        X509Chain chain,
        SslPolicyErrors policyErrors)
    {
        return policyErrors == SslPolicyErrors.None;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      // When the content-sized window is taller than the work area, sizing to content is turned
      // off and the height is fixed at 500 so the window fits on screen.
      if (SystemParameters.WorkArea.Height < ActualHeight)
      {
        SizeToContent = SizeToContent.Manual;
        Height = 500;
      }
    }
	}
}
