// Stand-in for the welder maker's LEAL device library: the 64-byte "LE" file header of firmware and weld-set files.
// Layout (numbers big-endian, the device's byte order): 0 "LE", 2 type (uint16), 4 payload size (uint32),
// 8 checksum (uint32, byte sum of everything after the header), 12 version (32 bytes ASCII, zero padded), 44 zeros.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace LEAL.FileOps
{
    /// <summary>
    /// Content type recorded in an LE file header.
    /// </summary>
    public enum FileType
    {
        UNDEFINED = 0,
        WELD = 1,
        LaselFileWeldProgram = WELD,
        WELD001 = 2,
        WELD002 = 3,
        WELD003 = 4,
        WELD004 = 5,
        WELD005 = 6
    }

    /// <summary>
    /// The header at the start of an LE file.
    /// </summary>
    public class FileHeader
    {
        private const int VersionOffset = 12;
        private const int VersionLength = 32;

        /// <summary>
        /// Size of the header in bytes.
        /// </summary>
        public uint FileHeaderSize => 64;

        /// <summary>
        /// Version text.
        /// </summary>
        public string version { get; set; } = string.Empty;

        /// <summary>
        /// Byte sum (modulo 2^32) of the file after the header.
        /// </summary>
        public uint checksum { get; set; }

        /// <summary>
        /// Number of bytes after the header.
        /// </summary>
        public uint size { get; set; }

        /// <summary>
        /// Content type.
        /// </summary>
        public FileType type { get; set; }

        /// <summary>
        /// Reads the header from the start of a file.
        /// </summary>
        public void ReadFromFile(string fileName)
        {
            byte[] bytes = new byte[FileHeaderSize];
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                fs.ReadExactly(bytes, 0, bytes.Length);
            }
            SetBytes(bytes);
        }

        /// <summary>
        /// Takes the header fields from the first 64 bytes of an array.
        /// </summary>
        public void SetBytes(byte[] bytes)
        {
            if (bytes == null || bytes.Length < FileHeaderSize)
            {
                throw new ArgumentException($"An LE file header needs {FileHeaderSize} bytes.", nameof(bytes));
            }
            type = (FileType)BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(2));
            size = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(4));
            checksum = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(8));
            version = Encoding.ASCII.GetString(bytes, VersionOffset, VersionLength).TrimEnd('\0');
        }
    }
}
