/*
 * Specializes PrivitixFirmware for weld-set files. The version comes straight from the file name,
 * and the LE header's file type maps onto a numeric device format. That format drives the
 * FileFormat text and the extension appended to FirmwareName, and WeldSetInfo copies these values
 * into a value-type snapshot.
 */
using System;
using System.IO;

using LEAL.ArcLink;
using LEAL.FileOps;

namespace SydeRen
{
    /// <summary>
    /// Returned by value from WeldSetInfo, so changing a copy does not affect the weld set.
    /// </summary>
    public struct PrivitixWeldSetInfo
    {
        public string FileName { get; set; }
        public string FirmwareName { get; set; }
        public string FirmwareType { get; set; }
        public string FileFormat { get; set; }
        public uint Address { get; set; }
        public uint Size { get; set; }
        public uint Checksum { get; set; }
        public int WeldSetDevFormat { get; set; }
    }

    /// <summary>
    /// Fixed field sizes: a 9-byte name, a 7-byte version and a 16-byte serial number.
    /// </summary>
    [Serializable]
    public class ModeDirectoryHeader
    {
        private const int MODE_DIR_NAME_SIZE = 9;
        private const int MODE_DIR_VERSION_SIZE = 7;
        private const int MODE_DIR_SERNUM_SIZE = 16;

        public byte[] MDirName = new byte[MODE_DIR_NAME_SIZE];
        public byte[] MDirVersion = new byte[MODE_DIR_VERSION_SIZE];
        public byte[] MDirSerNum = new byte[MODE_DIR_SERNUM_SIZE];
    }

    [Serializable]
    public class PrivitixWeldSet : PrivitixFirmware
    {
        private Enum _dataStructure;
        private PlatformType _platform;
        private int _weldSetDevFormat;
        private FileType _fileType;

        public override string DataStructure
        {
            get { return _dataStructure?.ToString() ?? string.Empty; }
        }

        public override string FileFormat
        {
            // A format of 7 gives "V7"; any negative format, such as the constructor's -1, gives
            // "V-".
            get { return (_weldSetDevFormat >= 0 ? "V" + _weldSetDevFormat.ToString() : "V-"); }
        }

        public override string FilePlatform
        {
            get { return _platform.ToString(); }
        }

        public FileType FileType
        {
            get { return _fileType; }
        }

        public override string FirmwareName
        {
            get
            {
                // A format of 1 or less appends ".pwz"; 9 appends ".weldsetv9". During the base
                // constructor _weldSetDevFormat is still 0, so the snapshot built there gets the
                // ".pwz" suffix.
                return (FileName != string.Empty ? FileName + (1 >= _weldSetDevFormat ? ".pwz" : ".weldsetv" + _weldSetDevFormat.ToString())
                                                 : FileName);
            }
        }

        public static bool IsWeldSetFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return false;
            }
            string ext = Path.GetExtension(fileName).ToLower();
            // Case-insensitive prefix match, so ".WeldSetV11fgen" also counts as a weld-set name.
            return ((ext.StartsWith(".weldsetv")) || (ext.StartsWith(".pwz")));
        }

        private string _fwVersion = string.Empty;
        public int WeldSetDevFormat
        {
            get { return _weldSetDevFormat; }
            set { _weldSetDevFormat = value; }
        }

        /// <summary>
        /// The base constructor runs first, including the header read and the virtual calls. These
        /// field values apply only after it returns.
        /// </summary>
        public PrivitixWeldSet(string fileName, FirmwareFileType fileType, uint address) :
                            base(fileName, fileType, address)
        {
            _fileType = FileType.WELD;
            _weldSetDevFormat = -1;
            _dataStructure = null;
            _platform = PlatformType.Undefined;
        }

        public void SetWeldSetDevFormat(int weldSetFormat)
        {
            _weldSetDevFormat = weldSetFormat;
        }

        /// <summary>
        /// Depends on FirmwareHeaderType and PrivitixFileType from the base header read. WELD001 to
        /// WELD005 map to 7 to 11, and any other type gives -1. It returns true in every branch.
        /// </summary>
        public bool SetWeldSetDevFormat()
        {
            if (FirmwareHeaderType == "LE")
            {
                if (PrivitixFileType == FileType.WELD001)
                {
                    _weldSetDevFormat = 7;
                }
                else if (PrivitixFileType == FileType.WELD002)
                {
                    _weldSetDevFormat = 8;
                }
                else if (PrivitixFileType == FileType.WELD003)
                {
                    _weldSetDevFormat = 9;
                }
                else if (PrivitixFileType == FileType.WELD004)
                {
                    _weldSetDevFormat = 10;
                }
                else if (PrivitixFileType == FileType.WELD005)
                {
                    _weldSetDevFormat = 11;
                }
                else
                {
                    _weldSetDevFormat = -1;
                }
            }
            else if (FirmwareHeaderType == "PWZ")
            {
                _weldSetDevFormat = 1;
            }
            else
            {
                _weldSetDevFormat = -1;
            }
            return true;
        }

        public PrivitixWeldSetInfo WeldSetInfo
        {
            get
            {
                return new PrivitixWeldSetInfo
                {
                    FileName = FileName,
                    FirmwareName = FirmwareName,
                    Address = Address,
                    Size = Size,
                    WeldSetDevFormat = _weldSetDevFormat,
                    Checksum = Checksum,
                    FirmwareType = FirmwareFileTypeString,
                    FileFormat = FileFormat
                };
            }
        }

        /// <summary>
        /// Replaces the base parsing entirely, so Checksum stays as the header read left it and
        /// BinHash stays unset. For example, "Set1.weldsetv9" gives version "Set1".
        /// </summary>
        protected override void SetFirmwareVersionAndChecksum(string path)
        {
            FirmwareVersion = Path.GetFileNameWithoutExtension(path);
        }
    }
}
