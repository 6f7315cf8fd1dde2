/*
 * Starts the WPF application, either in a command-line mode that sets an exit code and quits, or
 * with the interactive main window. Dialog theming and tooltip placement are installed before base
 * startup.
 */
using System.Windows;

namespace ElviTia;

public partial class App : Application
{
	protected override async void OnStartup(StartupEventArgs e)
	{
		DialogTheme.Install();
		TooltipPlacement.Install();
		base.OnStartup(e);
		if (e.Args.Contains("--check-blender"))
		{
			// Explicit shutdown stops a window closing during the check from ending the process
			// before Shutdown supplies the exit code.
			ShutdownMode = ShutdownMode.OnExplicitShutdown;
			BlenderDependency.Ensure(null);
			Shutdown(0);
			return;
		}
		if (e.Args.Contains("--launch-readiness"))
		{
			ShutdownMode = ShutdownMode.OnExplicitShutdown;
			try
			{
				var index = Array.IndexOf(e.Args, "--output");
				// Any failure, including a missing value after --output, ends with exit code 1.
				if (index < 0 || index + 1 >= e.Args.Length) throw new ArgumentException("Use --output with a report directory.");
				CommercialLaunch.SaveReport(e.Args[index + 1]);
				Shutdown(0);
			}
			catch { Shutdown(1); }
			return;
		}
		if (e.Args.Contains("--api-diagnostic") || e.Args.Contains("--cad-file-test") || e.Args.Contains("--self-test") || e.Args.Contains("--integration-test") || e.Args.Contains("--sketchup-test") || e.Args.Contains("--rhino-test") || e.Args.Contains("--acad3d-test") || e.Args.Contains("--blender-test") || e.Args.Contains("--import-max-test") || e.Args.Contains("--asset-test") || e.Args.Contains("--asset-revision-test") || e.Args.Contains("--placement-integration-test"))
		{
			ShutdownMode = ShutdownMode.OnExplicitShutdown;
			// The integer from Diagnostics.Run becomes the process exit code.
			Shutdown(await Diagnostics.Run(e.Args));
			return;
		}
		// Registered only in interactive mode. Errors are shown and marked handled, so the
		// application keeps running.
		DispatcherUnhandledException += (_, args) =>
		{
			ThemedMessageBox.Show(args.Exception.Message, "Console3D", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
			args.Handled = true;
		};
		var main = new MainWindow();
		// Once the window has loaded, the Blender check runs with it as owner, the installation is
		// refreshed, and then startup plans are shown.
		main.Loaded += async (_, _) =>
		{
			BlenderDependency.Ensure(main);
			main.RefreshBlenderInstallation();
			await main.ShowStartupPlans();
		};
		main.Show();
	}
}
