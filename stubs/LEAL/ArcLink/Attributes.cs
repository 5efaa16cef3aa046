// Stand-in for the welder maker's LEAL device library: attribute and action ids (our own numbering, chosen to
// agree with the raw numbers the updater code fixes: Ethernet 516/520/521, WELD_DEV_VERSION 30831 at SCM:324;
// kept clear of 64, 28755, 0x7780-0x7783, 0x7C00-0x7C03 and 32256-32260, which the code uses as raw ids).

namespace LEAL.ArcLink
{
    /// <summary>
    /// Attribute ids, grouped by the kind of object that holds them.
    /// </summary>
    public class Attributes
    {
        /// <summary>
        /// Attributes every object holds.
        /// </summary>
        public enum General
        {
            Class = 1,
            ClassID = Class,
            KindID = 2,
            VendorID = 3,
            SSN = 4,
            EmbeddedObjectNumber = 5,
            AgentStationId = EmbeddedObjectNumber,
            Object_number = 6,
            Number_of_objects = 7,
            SW_VERS_ATTR = 8,
            SoftwareVersion = SW_VERS_ATTR,
            GEN_HW_VERS_ATTR = 9,
            ModuleRevision = GEN_HW_VERS_ATTR,
            GEN_CP_ASSY_ATTR = 10,
            GEN_CP_PROD_MODEL_ATTR = 11,
            Heartbeat_Disable = 12,
            In_bootstrap = 13,
            ProgramImage = 14,
            Reset = 15,
            Restart_Status = 16,
            Bus_available = 17,
            RemapBus = 18
        }

        /// <summary>
        /// Attributes of a module's base object.
        /// </summary>
        public enum Module
        {
            MOD_BOARD_ID_ATTR = 256,
            MOD_BOARD_SER_NUM_ATTR = 257,
            MOD_BOOTCODE_VERS_ATTR = 258,
            BootCodeVersion = MOD_BOOTCODE_VERS_ATTR,
            MOD_BOOTCODE_CSUM_ATTR = 259,
            BootCodeChecksum = MOD_BOOTCODE_CSUM_ATTR,
            MOD_MAINCODE_VERS_ATTR = 260,
            MOD_MAINCODE_CSUM_ATTR = 261,
            MainCodeChecksum = MOD_MAINCODE_CSUM_ATTR,
            MOD_WELD_DEV_FORMAT_MAJOR_VERS_ATTR = 262,
            MOD_WELD_PROC_CSUM_ATTR = 263,
            ParameterChecksum = MOD_WELD_PROC_CSUM_ATTR,
            MOD_DSPY_NUM_ATTR = 264,
            MOD_FPGA_VERSION_ATTR = 265,
            MOD_FPGA_CSUM_ATTR = 266,
            MOD_FGNU_VERS_ATTR = 267,
            MOD_FGNU_ACTUAL_CSUM_ATTR = 268,
            MOD_FGNU_SLV1_VER_ATTR = 269,
            MOD_FGNU_SLV1_ACTUAL_CSUM_ATTR = 270,
            MOD_BOOTCODE_SHA_ID_ATTR = 271,
            MOD_MAINCODE_SHA_ID_ATTR = 272,
            MOD_CPU2_MNCODE_SHA_ID_ATTR = 273,
            MOD_CPU2_BTCODE_SHA_ID_ATTR = 274,
            PresentDate = 275,
            PresentTime = 276
        }

        /// <summary>
        /// Attributes of an EVSE power module's base object.
        /// </summary>
        public enum EVSEPowerModule
        {
            MOD_PFR_NAME_ATTR = 288,
            MOD_PFR_CSUM_ATTR = 289,
            MOD_PLF_NAME_ATTR = 290,
            MOD_PLF_CSUM_ATTR = 291
        }

        /// <summary>
        /// Attributes of a PFC module.
        /// </summary>
        public enum PFC
        {
            TrueBootstrap = 320
        }

        /// <summary>
        /// Attributes of user-interface boards.
        /// </summary>
        public enum UserInterface
        {
            NodeHardwareConfig = 384
        }

        /// <summary>
        /// Attributes of an Ethernet object (516 and 521, read by raw number, are further address attributes).
        /// </summary>
        public enum Ethernet
        {
            Enabled = 512,
            IPAddress = 520
        }

        /// <summary>
        /// Attributes of a WiFi object.
        /// </summary>
        public enum Wifi
        {
            IPAddress = 520
        }

        /// <summary>
        /// Attributes of the weld controller object; names of the two generations share one id each.
        /// </summary>
        public enum WeldController
        {
            ACTIVE_WELD_SET_NAME_STRING = 30800,
            WELDCTRL_WELD_WELDSET1_NAME_ATTR = ACTIVE_WELD_SET_NAME_STRING,
            ACTIVE_WELD_SET_CHECK_SUM = 30801,
            WELDCTRL_WELD_WELDSET1_CSUM_ATTR = ACTIVE_WELD_SET_CHECK_SUM,
            WELD_SET_2_NAME_STRING = 30802,
            WELDCTRL_WELD_WELDSET2_NAME_ATTR = WELD_SET_2_NAME_STRING,
            WELD_SET_2_CHECK_SUM = 30803,
            WELDCTRL_WELD_WELDSET2_CSUM_ATTR = WELD_SET_2_CHECK_SUM,
            WELD_SET_USER_NAME_STRING = 30804,
            WELDCTRL_WELD_USERPARAMS_NAME_ATTR = WELD_SET_USER_NAME_STRING,
            WELD_SET_USER_CHECK_SUM = 30805,
            WELDCTRL_WELD_USERPARAMS_CSUM_ATTR = WELD_SET_USER_CHECK_SUM,
            ACTIVE_WELD_SET_NAME_STRING_MIGRATED = 30806,
            ACTIVE_WELD_SET_CHECK_SUM_MIGRATED = 30807,
            WELD_DEV_VERSION = 30831
        }
    }

    /// <summary>
    /// Action ids, grouped by the kind of object that runs them.
    /// </summary>
    public class Actions
    {
        /// <summary>
        /// Actions every object runs (CloseFile matches the file-close id 26 the updater lists).
        /// </summary>
        public enum General
        {
            CloseFile = 26,
            READ_FL_REC_ACT = 55
        }
    }
}
