/*
 * Models a firmware file on disk, plus the fixed-size flash records a device reports. Construction
 * works in a set order. It maps the numeric type id onto FirmwareFileType, reads and checks the
 * header when the file exists, then fills version and checksum from the header or the file name.
 * It builds the PrivitixFirmwareInfo snapshot last, so the snapshot sees the final values.
 * ReadAndValidateHeader, SetFirmwareVersionAndChecksum and FirmwareName are virtual and run inside
 * this constructor, so a subclass override executes before the subclass constructor body.
 * PrivitixFirmwareFlashRecord copies one 25-byte record out of a larger buffer and decodes its
 * fields each time they are read.
 */
using System;
using System.Linq;
using System.Text;
using LEAL.ArcLink;
using LEAL.FileOps;
using System.IO;

namespace SydeRen
{
    [Serializable]
    public class PrivitixFirmware
    {
        /// <summary>
        /// Default value of FirmwareHeaderSize, which is the number of leading bytes that
        /// CalculateChecksum skips before summing.
        /// </summary>
        protected static int PrivitixFirmwareHeaderSize = 64;
        /// <summary>
        /// Type value used for any id that FirmwareFileType does not define; FirmwareFileTypeString
        /// reports it as UNKNOWN.
        /// </summary>
        public static int PrivitixCustomFirmwareType = 65535;
        /// <summary>
        /// Passing this as the address to UpdateAddressAndSize leaves Address unchanged.
        /// </summary>
        public static uint NonExistAddressAndSize = 0xffffffff;
        public static int MaxNumberFlashRecordToRead = 10;

        public bool UpdateInBoot;
        public bool RequireReset;
        public uint TimeOut;
        /// <summary>
        /// Selects the transfer flags below: 1 is USB, 2 is FTP, 3 is HTTP and 4 is HTTP through a
        /// proxy; the default of 0 sets none of them.
        /// </summary>
        public uint Target;
        protected bool _checkFlag;
        protected int _keepCount;

        /// <summary>
        /// Snapshot made by SetFirmwareInfo. Only the CheckFlag and KeepCount setters push later
        /// changes into it; other property changes are not reflected until it is rebuilt.
        /// </summary>
        public PrivitixFirmwareInfo _firmwareInfo;

        public bool InstallFile { get; set; } = true; //!< FALSE means used to force device upgraded


        public virtual int FirmwareHeaderSize 
        {
            get
            {
                return PrivitixFirmwareHeaderSize;
            }
        }

        public virtual string FirmwareVersion { get; protected set; } = string.Empty;

        public string FileName { get; set; }

        public FirmwareFileType FirmwareFileType { get; set; }

        public FileType PrivitixFileType { get; set; }

        public virtual string FirmwareName
        {
            get
            {
                return FileName;
            }
        }

        public string FirmwareSerialName { get; set; }

        public string FirmwareHeaderType { get; set; }

        public int FirmwareFileTypeId { get; set; }

        public bool FileValid { get; protected set; }

        public bool USBTransfer { get => Target == 1; }
        public bool FTPTransfer { get => Target == 2; }

        public bool HTTPTransfer { get => Target == 3 || Target == 4; }

        public bool HTTPProxyRequired { get => Target == 4; }

        public string FirmwareFileTypeString
        {
            get
            {
                // For example, an id of 999 is not defined in the enum, so it becomes 65535 and
                // reads "UNKNOWN" here rather than a bare number.
                return (FirmwareFileType == (FirmwareFileType)PrivitixCustomFirmwareType ?
                        "UNKNOWN" : FirmwareFileType.ToString());

            }
        }

        public uint Address { get; protected set; }
        public uint InitAddress { get; protected set; }
        public uint Checksum { get; protected set; }

        public string BinHash { get; protected set; }

        public uint Size { get; protected set; }

        public string HttpProxy { get; set; }

        public bool CheckFlag
        {
            get
            {
                return _checkFlag;
            }
            set
            {
                _checkFlag = value;
                if (_firmwareInfo != null)
                {
                    _firmwareInfo.CheckFlag = value;
                }
            }
        }

        public int KeepCount
        {
            get
            {
                return _keepCount;
            }
            set
            {
                _keepCount = value;
                if (_firmwareInfo != null)
                {
                    _firmwareInfo.KeepCount = value;
                }
            }
        }

        /// <summary>
        /// A BOOT type gets requireReset true; every other type gets false, and updateInBoot is
        /// true in both cases.
        /// </summary>
        public PrivitixFirmware(string fileName, FirmwareFileType firmwareFileType, uint address) : this(fileName, (int)firmwareFileType, address, true, (firmwareFileType == FirmwareFileType.BOOT))
        {
        }

        public PrivitixFirmware(string fileName, int firmwareFileTypeId, uint address) : this(fileName, firmwareFileTypeId, address, true, (firmwareFileTypeId == (int)FirmwareFileType.BOOT))
        {
        }

        public PrivitixFirmware(string fileName, int firmwareFileTypeId, bool updateInBoot, 
							bool requireReset, uint address) : 
							this(fileName, firmwareFileTypeId, address, updateInBoot, requireReset, 0, 0)
		{
        }

        /// <summary>
        /// The other constructors all chain here. The header read must come before
        /// SetFirmwareVersionAndChecksum so that header values take precedence. SetFirmwareInfo
        /// must come last because it copies FirmwareName, the type string, the flags and Target.
        /// </summary>
        public PrivitixFirmware(string fileName, int firmwareFileTypeId, uint address, bool updateInBoot = true, 
							bool requireReset = false, uint timeOutSeconds = 0, uint target = 0)
        {
            FileName = fileName;

            FirmwareFileTypeId = firmwareFileTypeId;
            // An id that the enum defines keeps its own member, so FirmwareFileTypeId always holds
            // the raw number even when the type falls back to 65535.
            FirmwareFileType = (FirmwareFileType)(Enum.IsDefined(typeof(FirmwareFileType), FirmwareFileTypeId) ? FirmwareFileTypeId : PrivitixCustomFirmwareType);

            FirmwareHeaderType = string.Empty;

            InitAddress = address;
            Address = address;
            // FileValid keeps the header check's result; a missing file is not valid.
            if (!string.IsNullOrEmpty(FileName) && File.Exists(FileName))
            {
                FileValid = ReadAndValidateHeader(FileName);
            }
            else
            {
                FileValid = false;
                Checksum = 0;
                Size = 0;
            }


            // Plain field writes; the setters are bypassed here, and SetFirmwareInfo below copies
            // these values into the new snapshot.
            _checkFlag = true;
            _keepCount = 0;

            UpdateInBoot = updateInBoot;
            RequireReset = requireReset;
            TimeOut = timeOutSeconds;
            Target = target;

            SetFirmwareVersionAndChecksum(fileName);
            SetFirmwareInfo();
        }

        protected virtual void SetFirmwareVersionAndChecksum(string path)
        {
            // The extension match is case-sensitive, so ".BIN" is skipped. A path with no
            // extension returns before any value is set.
            string[] firmwareExtensions = { ".bin", ".sav", ".rbf", ".tar", ".swu", ".leb" };
            var ext = Path.GetExtension(path);
            if (string.IsNullOrEmpty(ext))
            {
                return;
            }

            if (firmwareExtensions.Contains(ext))
            {
                if (IsLEFirmware(path))
                {
                    FileHeader fileHeader = new FileHeader();

                    // If the file is shorter than the header, the header is not read, and version
                    // and checksum come only from the file name below.
                    if (fileHeader.FileHeaderSize <= new FileInfo(path).Length)
                    {
                        fileHeader.ReadFromFile(path);

                        FirmwareVersion = fileHeader.version;

                        Checksum = fileHeader.checksum;
                    }
                }
                // Name-derived values only fill gaps left by the header. For example, with no LE
                // header, "2.1.0_1A2B3C4D.bin" gives version "2.1.0" and checksum 0x1A2B3C4D.
                ParseFWInfoFromFileName(path, out var version, out var checksum, out var binhash);
                if (string.IsNullOrEmpty(FirmwareVersion))
                {
                    FirmwareVersion = version;
                }
                if (Checksum == 0)
                {
                    Checksum = checksum;
                }
                BinHash = binhash;
            }
            // Exact-case extension check; the version becomes the whole file name without its
            // extension.
            if (ext == ".weldsetv11fgen")
            {
                FirmwareVersion = Path.GetFileNameWithoutExtension(path);
            }
        }

        /// <summary>
        /// Splits the file name (without extension) on '_'. The first part is the version. The
        /// second part is either a hex checksum or a hash key that is checked against text stored
        /// near the end of the file.
        /// </summary>
        private void ParseFWInfoFromFileName(string path, out string version, out uint checksum, out string binhash)
        {
            checksum = 0;
            binhash = null;
            var nameParts = Path.GetFileNameWithoutExtension(path).Split(new char[] { '_' });
            // Split always yields at least one element, so a name with no '_' gives the whole name
            // as the version and returns here.
            version = nameParts.Length >= 1 ? nameParts[0] : string.Empty;
            if (nameParts.Length < 2)
                return;

            // The second part falls to the hash path when it is not hex, and also when it has more
            // than eight hex digits, because parsing it would overflow uint.
            var isHex = uint.TryParse(nameParts[1], System.Globalization.NumberStyles.HexNumber, null, out uint _); 
            // Any exception is swallowed, which leaves checksum 0 and binhash null unless they
            // were already assigned.
            try
            {
                if (isHex)
                {
                    checksum = Convert.ToUInt32(nameParts[1], 16);
                }
                else
                {
                    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // The 64 ASCII bytes read here end 40 bytes before the end of the file. A
                        // file shorter than 104 bytes makes Position negative, which throws and
                        // lands in the catch.
                        fs.Position = fs.Length - 104;
                        var buffer = new byte[64];
                        fs.Read(buffer, 0, 64);
                        var storedHash = Encoding.ASCII.GetString(buffer, 0, 64);
                        // When the stored text begins with the name part, binhash takes the full
                        // 64-character stored string; otherwise it keeps the shorter name part.
                        binhash = storedHash.StartsWith(nameParts[1]) ? storedHash : nameParts[1];
                    }
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Size is always written, even when it equals NonExistAddressAndSize.
        /// </summary>
        public void UpdateAddressAndSize(uint address, uint size)
        {
            if (address != NonExistAddressAndSize)
            {
                SetAddress(address);
            }
            SetSize(size);
        }


        public void SetFileName(string fileName) => FileName = fileName;
        public void SetAddress(uint address) => Address = address;
        public void SetChecksum(uint checksum) => Checksum = checksum;
        public void SetSize(uint size) => Size = size;

        public virtual string DataStructure
        {
            get { return string.Empty; }
        }

        public virtual string FileFormat
        {
            get { return string.Empty; }
        }

        public virtual string FilePlatform
        {
            get { return string.Empty; }
        }

        public virtual bool Validated
        {
            get { return true; }  //!< Derived class may want to provide additional validation logic
        }

        /// <summary>
        /// Rebuilds the snapshot from the current properties. InstallFile is always set true here,
        /// whatever this object's own InstallFile holds.
        /// </summary>
        public void SetFirmwareInfo()
        {
            _firmwareInfo = new PrivitixFirmwareInfo
            {
                FileName = Path.GetFileName(FileName),
                FirmwareName = FirmwareName,
                FirmwareType = FirmwareFileTypeString,
                CheckFlag = CheckFlag,
                KeepCount = KeepCount,
                Target = Target,
                InstallFile = true
            };
        }

        /// <summary>
        /// Rebuilt only when FileName is null or empty; otherwise this returns the snapshot from
        /// construction, even after SetFileName.
        /// </summary>
        public PrivitixFirmwareInfo FirmwareInfo
        {
            get
            {
                if (string.IsNullOrEmpty(FileName))
                {
                    SetFirmwareInfo();
                }
                return _firmwareInfo;
            }
        }

        /// <summary>
        /// Fills header type, file type, checksum and size from the file. It returns true for any
        /// non-LE file, and for an LE file only when the stored checksum equals the byte sum
        /// CalculateChecksum computes.
        /// </summary>
        public virtual bool ReadAndValidateHeader(string fileName)
        {
            FileValid = false;
            if (IsLEFirmware(fileName)) 		// LE file format - the most common one
            {
                FileHeader fileHeader = new FileHeader();
                if (fileHeader.FileHeaderSize > (new FileInfo(fileName)).Length)
                {
                    return false;
                }
                fileHeader.ReadFromFile(fileName);
                FirmwareHeaderType = "LE";
                PrivitixFileType = fileHeader.type;
                Checksum = fileHeader.checksum;
                // Size counts the header too; for example, a payload size of 1000 in the header
                // plus a 64-byte header gives 1064.
                Size = fileHeader.size + fileHeader.FileHeaderSize;
            }
            else
            {
                FirmwareHeaderType = "NO";
                PrivitixFileType = FileType.UNDEFINED;
                Checksum = 0;
                Size = (uint)(new FileInfo(fileName)).Length;
            }

            return ((FirmwareHeaderType != "LE") || (Checksum == CalculateChecksum(fileName)));
        }

        /// <summary>
        /// Reads only the size field from a device-supplied header and adds FirmwareHeaderSize. It
        /// returns false without changes when fewer bytes than that are given.
        /// </summary>
        public virtual bool SetDeviceFirmwareParams(byte[] headerBytes)
        {
            if (headerBytes.Length < FirmwareHeaderSize)
            {
                return false;
            }

            FileHeader fileHeader = new FileHeader();
            fileHeader.SetBytes(headerBytes);

            Size = fileHeader.size + (uint)FirmwareHeaderSize;
            return true;
        }

        public bool IsLEFirmware(string fileName)
        {
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
            {
                return false;
            }

            var firstTwoChars = new byte[2];
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                fs.Read(firstTwoChars, 0, 2);
            }
            
            // A file shorter than two bytes leaves the unread buffer bytes at zero, so it is not
            // treated as LE.
            return ((firstTwoChars[0] == 'L') && (firstTwoChars[1] == 'E'));
        }

        /// <summary>
        /// Sums every byte after the first FirmwareHeaderSize bytes. This applies only to names
        /// ending in PWZ (any case) or files starting with "LE"; anything else, or a file no longer
        /// than the header, gives 0.
        /// </summary>
        public virtual uint CalculateChecksum(string fileName)
        {
            uint calcChkSum = 0;
            if (fileName.ToUpper().EndsWith("PWZ") || IsLEFirmware(fileName))
			{
				if (FirmwareHeaderSize < (new FileInfo(fileName)).Length)
                {
                    byte[] b = File.ReadAllBytes(fileName);

                    for (int i = FirmwareHeaderSize; i < b.Length; i++)
                    {
                        // The uint sum wraps on overflow. For example, trailing bytes 0x10, 0x20
                        // and 0xFF sum to 0x12F.
                        calcChkSum += b[i];
                    }
                }
            }
            return calcChkSum;
        }
    }

    /// <summary>
    /// Record layout within its 25 bytes: a 2-byte type at offset 0, a 4-byte address at 2, a
    /// 4-byte size at 6 and a 15-byte name at 10. Each numeric field passes through
    /// LEAL.Functions.conv_endian.
    /// </summary>
    public class PrivitixFirmwareFlashRecord
    {
        private byte[] _FileRecordBytes;
        public static readonly int           FlashRecordSize         = 25;
        public static readonly uint          InvalidAddressOrSize    = 0xffffffff;
        public static readonly ushort        InvalidFileType         = 0xffff;

        private static readonly int          FileTypeStart           = 0;
        private static readonly int          FileAddressStart        = 2;
        private static readonly int          FileSizeStart           = 6;
        private static readonly int          FileNameStart           = 10;

        /// <summary>
        /// When no record was copied, these accessors return 0xffff, 0xffffffff or an empty name
        /// rather than throwing.
        /// </summary>
        public ushort TypeId => (_FileRecordBytes == null ? 
                                    InvalidFileType : LEAL.Functions.conv_endian(BitConverter.ToUInt16(_FileRecordBytes,FileTypeStart)));

        public uint Address => (_FileRecordBytes == null ? 
                                    InvalidAddressOrSize : LEAL.Functions.conv_endian(BitConverter.ToUInt32(_FileRecordBytes,FileAddressStart)));

        public uint Size    => (_FileRecordBytes == null ? 
                                    InvalidAddressOrSize : LEAL.Functions.conv_endian(BitConverter.ToUInt32(_FileRecordBytes,FileSizeStart)));

        public string Name
        {
            get
            {
                if (_FileRecordBytes == null)
                {
                    return string.Empty;
                }
                else
                {
                    // The 15 name bytes are copied into a 16-byte buffer with a zero at the end,
                    // so a name that fills all 15 bytes still decodes. Trailing zero characters
                    // are trimmed.
                    int stringLen = (FlashRecordSize - FileNameStart) + 1;
                    byte[] nameBytes = new byte[stringLen];
                    Array.Copy(_FileRecordBytes, FileNameStart, nameBytes, 0, stringLen - 1);

                    nameBytes[stringLen - 1] = 0;
                    return Encoding.ASCII.GetString(nameBytes).TrimEnd('\0');
                }
            }
        }

        /// <summary>
        /// If fewer than 25 bytes remain after startIndex, nothing is copied and the record reads
        /// as invalid.
        /// </summary>
        public PrivitixFirmwareFlashRecord(byte[] recordBytes, int startIndex)
        {
            if ((recordBytes.Length - startIndex) >= FlashRecordSize)
            {
                _FileRecordBytes = new byte[FlashRecordSize];
                Array.Copy(recordBytes, startIndex, _FileRecordBytes, 0, FlashRecordSize);
            }
        }
    }
}
