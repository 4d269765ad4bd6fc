/*
 * Defines the WPF application class; its startup and exit overrides only pass through to the base
 * Application.
 */
namespace UninstallFeedback
{
	using System.Windows;

	/// <summary>
	/// Interaction logic for Application.xaml
	/// </summary>
	public partial class App : Application
	{
		protected override void OnStartup(StartupEventArgs e)
		{
			base.OnStartup(e);
		}

		protected override void OnExit(ExitEventArgs e)
		{

			base.OnExit(e);
		}
	}
}
