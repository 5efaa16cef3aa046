/*
 * Declares platform families that carry display descriptions, and five target kinds from FLASH to
 * HttpProxy.
 */
using System.ComponentModel;

namespace SydeRen
{
    public enum PlatformType
    {
        [Description("Power Wave")]
        PowerWave,
        [Description("Flextec")]
        Flextec,
        [Description("Lite")]
        Lite,
        [Description("Delfino")]
        Delfino,
        [Description("PowerTec")]
        PowerTec,

        /// <summary>
        /// Undefined is 1001, apart from the values 0 to 4 above.
        /// </summary>
        [Description("Undefined")]
        Undefined = 1001
    }

    public enum TargetHW
    {
        FLASH,
        USB,
        FTP,
        HTTP,
        HttpProxy,
    }
}
