/*
 * Hosts a single updater view inside a window and forwards the view's final status as
 * UpdateStatus. The name taken from the executable or passed in is mapped to a friendly name and a
 * list of selectable names. Once the window is shown modally and has rendered, the view is built
 * by a small factory and started with the command-line parameters. Picking another name through
 * the ApplicationName binding stops the running view and starts a new one without parameters.
 * Stopping a view, whether by switching, quitting or closing, records its status before it is
 * released. The window's menu commands act on the view that is currently hosted.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using DraveTecUI;
using PrivitixWindowControls;
using TorreNix.UpdaterViews;
using DraveTec;
using DraveTec.CommonDefs;
using System.Reflection.Emit;

namespace TorreNix
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	[SuppressMessage("ReSharper", "InconsistentNaming")]
	public partial class MainWindow : INotifyPropertyChanged
	{
		// Properties

		// Used for SystemUpdate to return the updater status.
		public int UpdateStatus { get; private set; }

        #region ApplicationFactory

        // Support for MainWindow data binding
        public event PropertyChangedEventHandler? PropertyChanged;

		static readonly Dictionary<string, string> ApplicationDefaultParameters = new()
		{
			{ "ApplicationCategory", "Northwind Welding" },
			{ "ApplicationNameList", "LealGos, System Update, LealGos Super" },
			{ "ApplicationCopyright", @"Copyright © Northwind Welding 2008-2026" }
		};

		private static class ApplicationFactory
		{
			/// <summary>
			/// Names are compared without spaces and in upper case, so "LealGos Super" becomes
			/// "LEALGOSSUPER" and maps to Full access. An unrecognised name returns null and
			/// nothing is logged.
			/// </summary>
			public static IPrivitixWeldAppBase? CreatePrivitixApp(string appName , double childPanelWidth)
			{
				IPrivitixWeldAppBase? application = null;

				if (string.IsNullOrEmpty(appName)) { return null; }

				switch (appName.Replace(" ", string.Empty).ToUpper())
				{
					case "SYSTEMUPDATE":
						application = new SystemUpdaterView(appName, TorreNixAccess.Limited, childPanelWidth);
						break;
					case "LEALGOS":
						application = new SystemUpdaterView(appName, TorreNixAccess.Factory, childPanelWidth);
						break;
					case "LEALGOSSUPER":
						application = new SystemUpdaterView(appName, TorreNixAccess.Full, childPanelWidth);
						break;
				}

				if(application != null)
				{
					PrivitixLogger.Info("Northwind WeldApps", "Created System Updater: " + application.GetAppName() + " with access level " + application.GetAppAccess().ToString() );
					// The logger's app name is switched to the spaceless form of the selected
					// application.
					PrivitixLogger.SetAppName(appName.Replace(" ", string.Empty));
				}

				return application;
			}
		}
		#endregion

		private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		private string[]? applicationNameList;
		public string[]? ApplicationNameList
		{
			get { return applicationNameList; }
		}

		private string? applicationCategory;

		// Application Data Bindings

		private string? applicationName;
		public string? ApplicationName
		{
			get { return applicationName; }
			set {
				// Changes take effect only when the new value is non-empty and differs from the
				// current one. Re-selecting the same name does nothing.
				if (applicationName != value && !string.IsNullOrEmpty(value))
				{
					if (application != null)
					{
						if (!TorreNixControls.PopupYesNo("Start Application", "The application " + applicationName + " is currently running. Do you want to stop it and start " + value + "?"))
						{
							// If the user declines, the running application and the current name
							// are both left unchanged.
							return;
						}
						// StopApplication clears applicationName, so the assignment below always
						// takes the new value.
						StopApplication();
					}

					applicationName = value;
					if (!string.IsNullOrEmpty(applicationName))
					{
						// Normal selection of one application
						CreateApplication();
						// Starts with null parameters, unlike the first start from
						// TryStartApplication, which passes the command-line parameters.
						application?.Start(null);
					}
					NotifyPropertyChanged("ApplicationName");
				}
				// If the application is already set, do nothing.
			}
		}

		private string[]? applicationParams;
		private IPrivitixWeldAppBase? application;

		private string? applicationNameAndVersion;
		public string? ApplicationNameAndVersion
		{
			get { return applicationNameAndVersion;  }
			private set {
				applicationNameAndVersion = value;
				NotifyPropertyChanged("ApplicationNameAndVersion");
			}
		}

		public string AppsInfo
		{
			get
            {
                var appsInfo = new StringBuilder((applicationCategory) + " " + (string.IsNullOrEmpty(this.applicationName) ? "Applications" : this.applicationName));
                var assemblyName = typeof(MainWindow).Assembly.GetName();
				appsInfo.Append(" (" + assemblyName.Version?.ToString() + ")");
				appsInfo.Append(Environment.NewLine + Environment.NewLine);
				var copyright = ((AssemblyCopyrightAttribute)Assembly.GetExecutingAssembly()
                    .GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false)[0]).Copyright;
				appsInfo.Append(!string.IsNullOrEmpty(copyright) ? copyright : ApplicationDefaultParameters["ApplicationCopyright"]);
				appsInfo.Append(Environment.NewLine + Environment.NewLine);
                var informationalVersion = ((AssemblyInformationalVersionAttribute)Assembly.GetExecutingAssembly()
                    .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)[0]).InformationalVersion;
				if (!string.IsNullOrEmpty(informationalVersion))
                    appsInfo.Append("Y-Number: " + informationalVersion);

                return appsInfo.ToString();
			}
		}

		public string GetAppInfo()
		{
			// Returns an empty string when no application is hosted.
			return application == null ? string.Empty : application.GetAppInfo();
		}


		// Application operational parameters

		public bool ShowApplicationList
		{
			// True only when several names are offered. This happens under the generic program
			// name, where no single entry matches the executable name.
			get { return (applicationNameList != null && applicationNameList.Length > 1);  }
		}

		/// <summary>
		/// Takes the application name from the executable name.
		/// </summary>
		public MainWindow()
		{
			// The name is the executable's name up to its first dot, the same rule App.OnStartup
			// uses.
			InitializeComponent();
			// Determine the application name the exe name without any DOT post fix
			string appName = AppDomain.CurrentDomain.FriendlyName.Split('.')[0];
			CreateMainWindow(appName);
		}

		public MainWindow(string appName, string[]? appParams)
		{
			InitializeComponent();
			CreateMainWindow(appName, appParams);
		}

		private void CreateMainWindow(string appName, string[]? appParams = null)
        {
			if (string.IsNullOrEmpty(appName))
			{
				_ = MessageBox.Show("The application cannot create a window for empty name, STOP!", "Start failed");
				return;
			}
			// This must run first, because the later steps read or overwrite applicationName.
			SetApplicationName(appName);

			// Put the appParams into a string for logging
			var paramSB = new StringBuilder();
			if (appParams != null && appParams.Length > 0)
			{
				foreach (var param in appParams)
				{
					if (!string.IsNullOrEmpty(param)) { paramSB.Append(" " + param); }
				}
			}
			PrivitixLogger.Info("Northwind WeldApps", "Starting Northwind Welding System Application: " + appName + paramSB);

			applicationCategory = ApplicationDefaultParameters["ApplicationCategory"];

			// Default selection: show all available application
			string nameList = (appName.ToLower().Equals("torrenix")) ? ApplicationDefaultParameters["ApplicationNameList"] : appName;
			applicationNameList = nameList.Split(',');

			// Streamline the name list
			foreach (string name in applicationNameList)
			{
				// Matching ignores spaces and case. For the name "SystemUpdate", the list
				// collapses to that single entry. Under the generic name, no entry matches
				// "TORRENIX" and all three are kept.
				if (name.Replace(" ", string.Empty).ToUpper() == appName.ToUpper())
				{
					applicationNameList = new string[] { name };
					break;
				}
			}

			// Streamline the name
			if (appName.ToLower().Equals("torrenix") && applicationNameList.Length == 1)
			{
				// Under the generic name, a one-entry list is used directly as the application
				// name.
				applicationName = applicationNameList[0];
			}

			applicationParams = appParams;

			if (applicationNameList == null || applicationNameList.Length == 0)
			{
				_ = MessageBox.Show("The application " + appName + " is not supported, STOP!", "Start failed");
				return;
			}

			Title = (applicationCategory) + " " + (string.IsNullOrEmpty(applicationName) ? "Applications" : applicationName);

			// The window binds to itself, so ApplicationNameList, ApplicationNameAndVersion and
			// AppsInfo are read from this instance.
			DataContext = this;
			string versionStr = Assembly.GetAssembly(typeof(MainWindow)).GetName().Version.ToString();
			ApplicationNameAndVersion = $"{applicationName + " v" + versionStr}";

			// Closing the window stops the hosted application, which is how UpdateStatus gets its
			// value on a normal close.
			Closing += ClosingApplication;
		}

		private void SetApplicationName(string appName)
        {
            // Map appName to a more friendly name
            switch (appName)
            {
                case "SystemUpdate":
                    applicationName = "System Update";
                    break;
                case "LealGosSuper":
                    applicationName = "LealGos Super";
                    break;
                default:
                    applicationName = appName;
                    break;
            }
        }

		// Entry points for class consumer
		public int StartMainWindow()
		{
			try
			{
				if(!string.IsNullOrEmpty(applicationName)) 
				{
					// The application is started only after the first render, so
					// DockPanelApplication.ActualWidth already holds its laid-out width when the
					// factory receives it.
					ContentRendered += TryStartApplication;
					Activate();
					// Modal, so this call returns only after the window has closed.
					_ = ShowDialog();
				}
			}
			catch (Exception ex)
			{
				// Auto-run mode passes a different popup state from the normal OK message, so it
				// does not wait on a user.
				TorreNixControls.PopupMessage("Application Exception", "Main Window Exception: " + ex.Message, IsAutoRunMode() ? 3 : PopupMessageState.Message_OK);
				// A failure while showing the window is reported as a failed update.
				UpdateStatus = (int)SystemUpdateStatus.Failed;
			}

			return 1;
		}

		private void TryStartApplication(object? sender, EventArgs e)
		{
			// Skipped when an application already exists, so a repeated render does not create a
			// second one.
			if (application == null && !string.IsNullOrEmpty(applicationName))
			{
				CreateApplication();
				application?.Start(applicationParams);
			}
		}

		private bool IsAutoRunMode()
		{
			// A window built without parameters is not in automatic mode.
			return applicationParams != null && Array.Exists(applicationParams, str => str.ToLower().Equals("-AUTO".ToLower()) || str.ToLower().Equals("/AUTO".ToLower()));
		}

		private void ClosingApplication(object? sender, CancelEventArgs e)
		{
			ClosingDown();
		}

		private void ClosingDown()
		{
			StopApplication();
		}

		// Application Level Commands for the main window
		public void QuitCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = true;
		}

		public void QuitCommand_Executed(object sender, ExecutedRoutedEventArgs e)
		{
            string confirmMessage = "Quitting " + applicationName + " will terminate the currently running process." + "\n" +
				"Are you sure you want to quit?";
			if (TorreNixControls.PopupYesNo("Please Confirm", confirmMessage))
			{
				// Stops the application before Close. The Closing handler then calls ClosingDown
				// again, which finds no application and only clears the name.
				ClosingDown();
				Close();
			}
		}

		public void AboutCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = true;
		}
		public void AboutCommand_Executed(object sender, ExecutedRoutedEventArgs e)
		{
            string messageToDisplay;
			// Shows the window's general information when nothing is running, and otherwise the
			// hosted application's own information.
			if (string.IsNullOrEmpty(applicationName) || application == null) {
				messageToDisplay = AppsInfo;
            }
			else
			{
				messageToDisplay = application.GetAppInfo();
			}

			TorreNixControls.PopupMessage("About", messageToDisplay);
		}

		public void ReleaseNoteCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			// The menu item is disabled when no application is hosted or it has no release note.
			e.CanExecute = application == null ? false : application.HasReleaseNote();
		}

		public void ReleaseNoteCommand_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			if (application == null || !application.HasReleaseNote())
			{
				TorreNixControls.PopupMessage("Warning", "The system has no release note to display");
				return;
			}
			application.DisplayReleaseNote();
		}

		public void CreateApplication()
		{
			if (string.IsNullOrEmpty(applicationName))
			{
				TorreNixControls.PopupMessage("Start Application", "Another application is currently running. Please exit the running application and start again");
				return;
			}

			// Any previous application is stopped first, so its status is captured before the new
			// one replaces it.
			if(application != null) { StopApplication(); }

			// Check and clear child children
			if (DockPanelApplication?.Children != null)
			{
				if (0 < DockPanelApplication.Children.Count)
				{
					// Clears the previous view's control so that only one view is ever docked.
					DockPanelApplication.Children.Clear();
				}	
			}

			if (DockPanelApplication == null) return;

			// The name is known to be non-empty here because of the check above.
			application = ApplicationFactory.CreatePrivitixApp(applicationName!, DockPanelApplication.ActualWidth);

			if (application == null) { return; }

			// The view supplies its own context menu for the main panel.
			DockPanelMain.ContextMenu = application.BuildContextMenu();

			// The view must be a UserControl to be docked. Otherwise an InvalidOperationException
			// is thrown.
			DockPanelApplication.Children.Add((application as UserControl) ?? throw new InvalidOperationException());
			PrivitixLogger.Info("Northwind WeldApps", GetAppInfo());
		}

		private void StopApplication()
		{
			if(application != null)
			{
				PrivitixLogger.Info("Northwind WeldApps", "Stop and close the application: " + applicationName);
				// The status is read before Stop, while the view is still alive. This value
				// becomes the process exit code in window mode.
				UpdateStatus = application.GetAppStatus();
				PrivitixLogger.Info("Northwind WeldApps", $"Status: {UpdateStatus}");
				application.Stop();
				application = null;
			}
			// The name is cleared even when no application was running.
			applicationName = string.Empty;
		}
    }

    /// <summary>
    /// A static class to model the resources for commands.
    /// </summary>
    public static class MainWindowCommand
	{
		/// <summary>
		/// Command objects the window binds to its Quit, About and Release Note handlers. Each is
		/// given the same display text and name.
		/// </summary>
		public readonly static RoutedUICommand QuitAppMain = new RoutedUICommand("Quit", "Quit", typeof(global::TorreNix.MainWindowCommand));
		public readonly static RoutedUICommand AboutAppMain = new RoutedUICommand("About", "About", typeof(global::TorreNix.MainWindowCommand));
		public readonly static RoutedUICommand ReleaseNote = new RoutedUICommand("Release Note", "Release Note", typeof(global::TorreNix.MainWindowCommand));
	}
}
