/*
 * Shared enums and callback delegates for the update tools. Several enums give extra names to
 * existing members, so both names hold one integer: SystemUpdateStatus.Completed equals Succeeded
 * (0), and InProcess equals Processing (8). A switch therefore cannot list an alias and its
 * original as separate cases, and ToString on such a value may print either name. The delegates
 * only describe prompts that a UI supplies, such as confirmations, passwords, drive choice and
 * config-file selection.
 */
#region Using Directives

using System;
using System.IO;

#endregion

namespace DraveTec
{
    #region Enumerated types

    /// <summary>
    /// Ordered levels from None (0) to Access_Factory_Testing (8). The aliases below reuse earlier
    /// values, so Mfg and ProductionTest both equal Factory (3), and ordinal comparisons treat them
    /// alike.
    /// </summary>
    public enum TorreNixAccess
    {
        None,
        Limited,
        Repair,
        Factory,
        Full,
        Super,
        API_ONLY,
        DeveloperFactory,
        Access_Factory_Testing,
        // Other names the callers use; each stands at the level whose comparisons it shares.
        EliteTech = Limited,
        AdvancedTech = Repair,
        Mfg = Factory,
        ProductionTest = Factory
    }

    public enum USBCopyOption
    {
        CopyToUSB,
        NoCopyRequired,
        Cancel,
        Copy = CopyToUSB,
        UsbReady = NoCopyRequired
    }

    public enum LogUserInputEnum
    {
        None,
        Acknowledge,
        YesNo,
        ContinueStop,
        Exception,
        Terminate
    }

    /// <summary>
    /// closeInSeconds is 0 for callers that leave it out.
    /// </summary>
    public delegate void PopupMessage(string caption, string message, int closeInSeconds = 0);

    public enum UserDialogButtons
    {
        OK,
        OKCancel,
        YesNo,
        YesNoCancel
    }

    public delegate int DialogPromptForUSBDrive(string caption, string message);

    public delegate string GetConfigFileName(string folder, string filter);

    public delegate bool GetUserConfirmation(string caption, string message);

    public delegate DriveInfo GetUserDriveSelect(DriveType driveType);

    public delegate string GetUserPassword(string title, string message);

    public delegate bool UserPromptUSBToUI(string caption, string message);

    public enum SystemUpdateStatus
    {
        Succeeded,
        Failed,
        Stopped,
        Cancelled,
        Skipped,
        TimedOut,
        None,
        Starting,
        Processing,
        Closing,
        Cancelling,
        // Final results with no earlier name.
        NoConfiguration,
        UISoftwareUpdated,
        // Other names the models and the service use for the states above.
        Successful = Succeeded,
        Updated = Succeeded,
        Completed = Succeeded,
        UpdateAborted = Failed,
        CompletedFailed = Failed,
        SystemFault = Stopped,
        UiAbort = Cancelled,
        UserCanceled = Cancelled,
        Timeout = TimedOut,
        NotStarted = None,
        NotApplicable = None,
        Initializing = Starting,
        InProcess = Processing,
        Updating = Processing,
        UpdatingModules = Processing,
        SwUpdateRunning = Processing
    }

    public enum LogFileType
    {
        Log,
        Report
    }

    #endregion
}
