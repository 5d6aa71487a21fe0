using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace AskaFriend.Services
{
    /// <summary>
    /// Reader for GTPK patch files.
    /// Format: "GTPK" magic (4 bytes) + 8 bytes metadata + XOR encrypted deflate data
    /// </summary>
    public static class GtpkReader
    {
        private static readonly byte[] XorKey = Encoding.UTF8.GetBytes("GTPK_XOR_KEY_PLACEHOLDER");

        /// <summary>
        /// Read and decrypt a GTPK file, returning the JSON data.
        /// </summary>
        public static string? ReadPatchData(string filePath)
        {
            var bytes = File.ReadAllBytes(filePath);

            // 12 bytes is the smallest input with a complete header: 4 magic and 8 reserved bytes;
            // an empty payload still passes this check.
            if (bytes.Length < 12)
                throw new InvalidDataException("Neplatný patch soubor (příliš malý)");

            // Check magic header "GTPK"
            if (bytes[0] != 0x47 || bytes[1] != 0x54 || bytes[2] != 0x50 || bytes[3] != 0x4B)
                throw new InvalidDataException("Neplatný patch soubor (chybí GTPK hlavička)");

            // Extract encrypted payload (skip 12 bytes: 4 magic + 8 reserved)
            var encrypted = new byte[bytes.Length - 12];
            Array.Copy(bytes, 12, encrypted, 0, encrypted.Length);

            // Decrypt
            using var inputStream = new MemoryStream(XorCrypt(encrypted, XorKey));

            // Skip zlib header (2 bytes) and decompress raw deflate
            inputStream.ReadByte();
            inputStream.ReadByte();
            using var deflate = new DeflateStream(inputStream, CompressionMode.Decompress);
            using var reader = new StreamReader(deflate, Encoding.UTF8);
            return reader.ReadToEnd();
        }

        /// <summary>
        /// Check if a file is a GTPK format.
        /// </summary>
        public static bool IsGtpkFile(string filePath)
        {
            try
            {
                using var fs = File.OpenRead(filePath);
                var header = new byte[4];
                // Files shorter than 4 bytes, or that cannot be opened, are reported as not GTPK
                // instead of throwing.
                if (fs.Read(header, 0, 4) < 4)
                    return false;

                return header[0] == 0x47 && header[1] == 0x54 && 
                       header[2] == 0x50 && header[3] == 0x4B;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// XOR with a repeating key is its own inverse, so one function both encrypts and decrypts;
        /// byte i uses key[i % key.Length].
        /// </summary>
        private static byte[] XorCrypt(byte[] data, byte[] key)
        {
            var result = new byte[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                result[i] = (byte)(data[i] ^ key[i % key.Length]);
            }
            return result;
        }
    }
}
