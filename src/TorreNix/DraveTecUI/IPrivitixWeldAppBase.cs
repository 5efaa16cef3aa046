using System.Windows.Controls;
using DraveTec;

namespace DraveTecUI
{
    /// <summary>
    /// An application that MainWindow hosts: the factory creates it, MainWindow starts it, asks it
    /// for its information, menu and release note, and stops it, reading its status as the exit
    /// code.
    /// </summary>
    public interface IPrivitixWeldAppBase
    {
        /// <summary>
        /// The application name the factory was given.
        /// </summary>
        string GetAppName();

        /// <summary>
        /// The access level the application runs at.
        /// </summary>
        TorreNixAccess GetAppAccess();

        /// <summary>
        /// The text About shows for the running application.
        /// </summary>
        string GetAppInfo();

        /// <summary>
        /// Starts the application with the command-line parameters, or null when started by
        /// selection.
        /// </summary>
        void Start(string[]? args);

        /// <summary>
        /// Stops whatever runs and releases the connection.
        /// </summary>
        void Stop();

        /// <summary>
        /// The application's result, used as the process exit code.
        /// </summary>
        int GetAppStatus();

        /// <summary>
        /// True when a release note can be displayed.
        /// </summary>
        bool HasReleaseNote();

        /// <summary>
        /// Opens the release notes found for the configuration.
        /// </summary>
        void DisplayReleaseNote();

        /// <summary>
        /// The context menu of the main window while the application runs.
        /// </summary>
        ContextMenu BuildContextMenu();
    }
}
