// Stand-in for the welder maker's LEAL device library: firmware types, object classes and codes (our own
// numbering; names that the updater's files use for one thing share one value, see README).

namespace LEAL.ArcLink
{
    /// <summary>
    /// Firmware file type ids, as used in configurations and in a module's flash records.
    /// Ids the enum does not define (e.g. 65535) stand for custom firmware.
    /// </summary>
    public enum FirmwareFileType
    {
        BOOT = 1,
        BOOTCODE = BOOT,
        BootCode = BOOT,
        VardaBoot = BOOT,
        MAIN = 2,
        MainCode = MAIN,
        TurboFPGA = MAIN,
        PARAMETER = 3,
        Param = PARAMETER,
        ParameterTable = PARAMETER,
        WELD_SET = 4,
        LOAD_SYS = WELD_SET,
        WeldSet = WELD_SET,
        WeldSets = WELD_SET,
        ControllerSystemWeldSet1 = WELD_SET,
        WELD_SET2 = 5,
        LOAD_SYS2 = WELD_SET2,
        WeldSets2 = WELD_SET2,
        ControllerSystemWeldSet2 = WELD_SET2,
        WELD_SET_CUSTOM = 6,
        LOAD_SYS3 = WELD_SET_CUSTOM,
        WeldSetsUser = WELD_SET_CUSTOM,
        WeldSetUser = WELD_SET_CUSTOM,
        ControllerUserWeldSet = WELD_SET_CUSTOM,
        FPGAApplication = 7,
        ArtixFPGA = FPGAApplication,
        AD5641FunctionGenerator = 8,
        ArtixFunctionGen = AD5641FunctionGenerator,
        DSPApplication = 9,
        DspCode = DSPApplication,
        SerialWireBoot = 10,
        BOOT_BLOB = 11,
        WEB_PAGE = 12,
        ModuleProprietary = 13,
        OTHER = 14,
        ExtendedSpotFunction = 15
    }

    /// <summary>
    /// Object classes as the General.Class attribute reports them. A module in bootstrap reports its
    /// class with the BootStrap bit set; 0xFFFF means the class is unknown.
    /// </summary>
    public enum ObjectClass
    {
        None = 0,
        Seq = 0x10,
        SystemSequencerBoard = Seq,
        Cont = 0x11,
        SystemController = Cont,
        WeldController = Cont,
        SystemControllerSequencerBoard = 0x12,
        LCP = 0x13,
        Ethernet = 0x20,
        EthernetPort = Ethernet,
        Wifi = 0x21,
        InWiFi = Wifi,
        WifiWilc1000 = Wifi,
        WiFi_Control_Module = Wifi,
        PFC = 0x30,
        Pfc = PFC,
        EvsePfc = 0x40,
        EvseAhfm = 0x41,
        EvsePedestal = 0x42,
        EvseCoordinator = 0x43,
        GAEVCharger = 0x44,
        FCBCEVCharger = 0x45,
        GA_EV_Charger_Plus = 0x46,
        FCBC_EV_Charger_Plus = 0x47,
        UI_Control_Board = 0x50,
        Jogstick_Knob_Control_Board = 0x51,
        Encoder_Control_Board = 0x52,
        UiResponsiveStation = 0x53,
        UiStatusControlStation = 0x54,
        AutomationInterfaceController = 0x60,
        AutomationInterfacePendant = 0x61,
        ArcLinkPresenceManager = 0x70,
        ArcLinkPresenceManagerWD = 0x71,
        BootStrap = 0x4000,
        DSeq = 0x8000,
        DCont = 0x8001
    }

    /// <summary>
    /// Value type of an attribute.
    /// </summary>
    public enum PropertyType
    {
        None = 0,
        Boolean,
        Byte,
        Short,
        Long,
        ULong,
        LongPFC,
        String
    }

    /// <summary>
    /// Storage class of an attribute: volatile values are lost on reset unless saved to flash.
    /// </summary>
    public enum AttributeEE
    {
        NonVolatile = 0,
        Volatile = 1
    }

    /// <summary>
    /// Error an ArcLink request can end with; actions may also return their own codes (e.g. 128-130).
    /// </summary>
    public enum ErrorCode
    {
        NotFound = 1
    }

    /// <summary>
    /// Alert ids of an ArcLink error (same numbers as the matching ErrorCode).
    /// </summary>
    public enum AlertCode
    {
        None = 0,
        ObjNotRunning = 2,
        Busy = 3
    }
}
