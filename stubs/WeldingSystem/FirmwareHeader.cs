// Stand-in for the welding system (the device): reads the SydeRen "LE" header of a received file through LEAL's FileHeader.
using LEAL.FileOps;

namespace WeldingSystem
{
    internal static class FirmwareHeader
    {
        /// <summary>Version (null without an LE header) and checksum of a received file; false when an LE header
        /// disagrees with the content (size or byte sum after the header).</summary>
        public static bool TryRead(byte[] data, out string version, out uint checksum)
        {
            var h = new FileHeader();
            bool le = data.Length >= h.FileHeaderSize && data[0] == 'L' && data[1] == 'E';
            uint sum = 0;
            for (int i = le ? (int)h.FileHeaderSize : 0; i < data.Length; i++)
            {
                sum += data[i];
            }
            version = null;
            checksum = sum;
            if (!le)
            {
                return true;
            }
            h.SetBytes(data);
            version = h.version;
            return h.checksum == sum && h.size == data.Length - h.FileHeaderSize;
        }
    }
}
