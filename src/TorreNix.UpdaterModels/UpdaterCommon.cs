/*
 * Defines the shared vocabulary of the updater: update actions, update steps, TCP update commands
 * and states, and access levels for the system configuration. Every action value carries both a
 * Description and an EnumImagePath attribute, so one value gives both a text and an image path.
 * Every step value has a Description and stays in its declared order, from None through Unknown.
 * Several members are aliases that reuse the number of an earlier member instead of getting a new
 * one. SystemConfigAccess is a bit-flag set in which values combine with bitwise OR.
 */
using System.ComponentModel;

namespace TorreNix.UpdaterModels
{
    public enum UpdaterActionEnum
    {
        [EnumImagePath("/UpdaterViewModels;component/Images/red_no.bmp")]
        [Description("No update available")]
        Action_NO,

        [EnumImagePath("/UpdaterViewModels;component/Images/red_no.bmp")]
        [Description("Hardware incompatible")]
        Action_HWINCOMPATIBLE,

        [EnumImagePath("/UpdaterViewModels;component/Images/green_go.bmp")]
        [Description("Reinstall same version")]
        Action_SAMEVERSION,

        [EnumImagePath("/UpdaterViewModels;component/Images/green_doubleup.bmp")]
        [Description("Major version upgrade")]
        Action_MAJORUPGRADE,

        [EnumImagePath("/UpdaterViewModels;component/Images/green_up.bmp")]
        [Description("Minor version upgrade")]
        Action_MINORUPGRADE,


        [EnumImagePath("/UpdaterViewModels;component/Images/green_doubledown.bmp")]
        [Description("Major version downgrade")]
        Action_MAJORDOWNGRADE,

        [EnumImagePath("/UpdaterViewModels;component/Images/green_down.bmp")]
        [Description("Minor version downgrade")]
        Action_MINORDOWNGRADE,


        [EnumImagePath("/UpdaterViewModels;component/Images/green_change.bmp")]
        [Description("Different product firmware")]
        Action_CHANGE,

        [EnumImagePath("/UpdaterViewModels;component/Images/red_stop.bmp")]
        [Description("Stopped due to system/config mismatch or update failure")]
        Action_STOP,

        [EnumImagePath("/UpdaterViewModels;component/Images/green_skip.bmp")]
        [Description("Skip update")]
        Action_SKIP,

        [EnumImagePath("/UpdaterViewModels;component/Images/red_block.bmp")]
        [Description("Blocked due to unsupported firmware change")]
        Action_BLOCK,


        [EnumImagePath("/UpdaterViewModels;component/Images/green_continue.bmp")]
        [Description("Updating")]
        Action_UPDATING,

        [EnumImagePath("/UpdaterViewModels;component/Images/green_yes.bmp")]
        [Description("Updated")]
        Action_SUCCESS,

        [EnumImagePath("/UpdaterViewModels;component/Images/red_failed.bmp")]
        [Description("Update failed/canceled")]
        Action_FAILED,

        // Range bounds and other names the callers use for the actions above.
        Action_NEWVERSIONAVAILABLE = Action_SAMEVERSION,
        /// <summary>
        /// Each alias has the same number as its target: NEWVERSIONAVAILABLE and UPGRADE are 2
        /// (SAMEVERSION) and EXT_RESCUE is 7 (CHANGE). A comparison cannot tell an alias from its
        /// target, and a switch cannot have a case for both.
        /// </summary>
        Action_UPGRADE = Action_SAMEVERSION,
        Action_EXT_RESCUE = Action_CHANGE,
        /// <summary>
        /// Invalid is 10, the same as Action_BLOCK. A range from Action_UPGRADE to Invalid
        /// therefore covers 2 through 10, which is SAMEVERSION through BLOCK. The aliases have no
        /// attributes of their own.
        /// </summary>
        Invalid = Action_BLOCK
    }


    /// <summary>
    /// Values count up from None = 0 to Unknown = 18 in declared order. Adding a member in the
    /// middle moves every value after it.
    /// </summary>
    public enum UpdateStepEnum
    {
        [Description("None")]
        None,
        
        [Description("Starting")]
        Starting,

        [Description("Preparing for update")]
        Preparing,

        [Description("Backing up weld set, etc.")]
        Backingup,

        [Description("Restart module update")]
        Restart,


        [Description("Pre-Transferring boot code")]
        PreTransferringBootCode,

        [Description("Transferring boot code")]
        TransferringBootCode,

        [Description("Post-Transferring boot code")]
        PostTransferringBootCode,


        [Description("Pre-Transferring firmware")]
        PreTransferring,

        [Description("Transferring firmware")]
        Transferring,

        [Description("Post-Transferring firmware")]
        PostTransferring,

        [Description("Finishing firmware transfer")]
        DoneTransferring,


        [Description("EE_Initializing")]
        EEInitializing,

        [Description("EE_FactoryInitializing")]
        EEFactoryInitializing,

        [Description("Validating")]
        Validating,


        [Description("Finishing")]
        Finishing,

        [Description("Succeeded")]
        Succeeded,

        [Description("Canceled")]
        Canceled,

        [Description("Error")]
        Error,

        [Description("Failed")]
        Failed,

        [Description("Out of time")]
        OutOfTime,

        [Description("Unknown")]
        Unknown,

        /// <summary>
        /// NotStarted is an alias of None (0), not a separate step.
        /// </summary>
        NotStarted = None,
    };


    public enum TCPUpdateCommand
    {
        Idle,
        ReceiveFiles,
        InstallUpdate,
        SwitchToUpdate,
    };

    /// <summary>
    /// Starting at -1 makes Idling 0, so each state has the same number as the command at the same
    /// position: Idle/Idling 0, ReceiveFiles/ReceivingFiles 1, InstallUpdate/InstallingUpdate 2,
    /// SwitchToUpdate/SwitchingToUpdate 3.
    /// </summary>
    public enum TCPUpdateState
    {
        Unknown = -1,
        Idling,
        ReceivingFiles,
        InstallingUpdate,
        SwitchingToUpdate,
    };


    /// <summary>
    /// Each named right uses its own bit, so rights combine with OR. For example, Basic | IniChange
    /// is 0x9.
    /// </summary>
    [System.Flags]
    public enum SystemConfigAccess
    {
        None = 0,
        Basic = 0x1,
        ModuleBypass = 0x2,
        FileBypass = 0x4,
        IniChange = 0x8,
        ModuleSelect = 0x10,
        /// <summary>
        /// 0xFF sets all eight low bits, so it contains every named flag and also the three unnamed
        /// bits 0x20 to 0x80.
        /// </summary>
        AllAccess = 0xFF,
        NoAccess = None,
    }
}
