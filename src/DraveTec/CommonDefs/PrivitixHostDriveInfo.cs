/*
 * Plain holder of four strings describing a host drive, with no logic.
 */
using System.IO;

namespace DraveTec.CommonDefs
{
    public class PrivitixHostDriveInfo
    {
        public string DriveName { get; set; }
        public string DriveLabel { get; set; }
        public string DriveType { get; set; }
        public string DriveFormat { get; set; }
    }
}
