/*
 * Reads the BIOS serial number and release date through WMI, and turns pass and failure
 * information into hexadecimal ID text and back. Encode writes a kind byte and the fields with a
 * BinaryWriter, puts a four-byte SHA-256 checksum of them in front, and AES-CBC encrypts the
 * result with a key derived once for all instances. Decode reverses these steps and rejects text
 * whose checksum or kind does not match. Each encode and decode pair works only while both sides
 * write and read the same fields in the same order and types.
 */
using System.Globalization;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using CDXCore.Interfaces;
using Microsoft.Extensions.Logging;

namespace CDXCore.Util.WindiagEncoder
{
    /// <summary>
    /// Reads the serial number and BIOS date through WMI, and turns pass and warranty information
    /// into ID text and back. An ID is the AES encryption of a kind letter, every field and a
    /// checksum of them, written as hexadecimal digits.
    /// </summary>
    public class WinDiagsEncoder : IWinDiagsEncoder
    {
        /// <summary>
        /// This is the first byte under the checksum, and Decode compares it with the expected
        /// kind, so a pass ID is refused when decoded as a failure ID and the other way round.
        /// </summary>
        private const byte PassKind = (byte)'P';
        private const byte WarrantyKind = (byte)'W';
        /// <summary>
        /// The first 16 bytes of a SHA-256 hash give an AES-128 key. The key comes from fixed text,
        /// so every instance and process derives the same key, and an ID encoded by one encoder
        /// decodes in any other.
        /// </summary>
        private static readonly byte[] _key = SHA256.HashData(Encoding.ASCII.GetBytes("CDXCore.WinDiagsEncoder"))[..16];

        private readonly ILogger<WinDiagsEncoder> _logger;

        public WinDiagsEncoder(ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger<WinDiagsEncoder>();
        }

        public Task<string> GetSerialNumberAsync()
        {
            // When WMI has no value or the query fails, ReadBios returns null and the result
            // becomes an empty string.
            return Task.FromResult(ReadBios("SerialNumber") ?? string.Empty);
        }

        /// <summary>
        /// ReleaseDate is CIM date text, yyyyMMddHHmmss.ffffff+zzz; its date part is taken.
        /// </summary>
        public Task<DateTime> GetBornOnDateAsync()
        {
            // Only the first eight characters, yyyyMMdd, are parsed. A missing value, a shorter
            // text or digits that don't form a date all give DateTime.MinValue.
            string? releaseDate = ReadBios("ReleaseDate");
            if (releaseDate != null && releaseDate.Length >= 8
                && DateTime.TryParseExact(releaseDate[..8], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
            {
                return Task.FromResult(date);
            }
            return Task.FromResult(DateTime.MinValue);
        }

        public Task<string> EncodePassIdAsync(PassIDDecodedInformation decodedInformation)
        {
            // DecodePassIdAsync reads these fields back in exactly this order: three date ints,
            // test ID, test type, then the version, diags type and description strings.
            return Task.FromResult(Encode(PassKind, writer =>
            {
                writer.Write(decodedInformation.Year);
                writer.Write(decodedInformation.Month);
                writer.Write(decodedInformation.Day);
                writer.Write(decodedInformation.TestID);
                writer.Write(decodedInformation.TestType);
                writer.Write(decodedInformation.DiagsVersion);
                // BinaryWriter.Write throws on a null string, so null text is written as empty and
                // decodes as an empty string.
                writer.Write(decodedInformation.DiagsType ?? string.Empty);
                writer.Write(decodedInformation.Description ?? string.Empty);
            }));
        }

        public Task<string> EncodeFailIdAsync(WarrantyIDDecodedInformation decodedInformation)
        {
            // The order is serial, failure code, the three WSD ints, the three TD ints, then Ver,
            // and DecodeFailIdAsync reads them in the same order.
            return Task.FromResult(Encode(WarrantyKind, writer =>
            {
                writer.Write(decodedInformation.SerialNumberString ?? string.Empty);
                writer.Write(decodedInformation.FailureCode);
                writer.Write(decodedInformation.WSDYear);
                writer.Write(decodedInformation.WSDMonth);
                writer.Write(decodedInformation.WSDDay);
                writer.Write(decodedInformation.TDYear);
                writer.Write(decodedInformation.TDMonth);
                writer.Write(decodedInformation.TDDay);
                writer.Write(decodedInformation.Ver);
            }));
        }

        public Task<PassIDDecodedInformation> DecodePassIdAsync(string passID)
        {
            // Decode has already checked the checksum and kind, and the reader starts just after
            // the kind byte.
            BinaryReader reader = Decode(passID, PassKind, out _);
            int year = reader.ReadInt32(), month = reader.ReadInt32(), day = reader.ReadInt32();
            int testId = reader.ReadInt32(), testType = reader.ReadInt32();
            string version = reader.ReadString(), diagsType = reader.ReadString();
            return Task.FromResult(new PassIDDecodedInformation(year, month, day, testId, testType, version, diagsType)
            {
                Description = reader.ReadString()
            });
        }

        public Task<WarrantyIDDecodedInformation> DecodeFailIdAsync(string warrantyID)
        {
            BinaryReader reader = Decode(warrantyID, WarrantyKind, out int checksum);
            // C# evaluates constructor arguments left to right, so these reads run in the same
            // order as EncodeFailIdAsync's writes.
            return Task.FromResult(new WarrantyIDDecodedInformation(reader.ReadString(), reader.ReadInt32(),
                reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(),
                reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32())
            {
                Checksum = checksum
            });
        }

        private string? ReadBios(string property)
        {
            try
            {
                // The property name is placed straight into the WQL text. The callers here pass
                // only the constant names SerialNumber and ReleaseDate.
                using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM Win32_BIOS");
                foreach (ManagementObject bios in searcher.Get())
                {
                    // The first non-empty value from any Win32_BIOS instance wins, and null or
                    // empty values are skipped.
                    string? value = bios[property]?.ToString();
                    if (!string.IsNullOrEmpty(value))
                    {
                        return value;
                    }
                }
            }
            catch (Exception e)
            {
                // A WMI failure is only logged at Debug level, under the UnknownError event id,
                // and the caller sees null.
                _logger.LogDebug((int)EventLogEntryCodes.UnknownError, $"Win32_BIOS.{property} could not be read: {e.Message}");
            }
            return null;
        }

        private static string Encode(byte kind, Action<BinaryWriter> writeFields)
        {
            using var fields = new MemoryStream();
            // leaveOpen keeps the fields stream usable after the writer is disposed. Closing the
            // using block flushes the writer before ToArray reads the bytes.
            using (var writer = new BinaryWriter(fields, Encoding.UTF8, true))
            {
                writer.Write(kind);
                writeFields(writer);
            }
            using var plain = new MemoryStream();
            // The plain layout is a 4-byte checksum of kind plus fields, then the kind byte, then
            // the fields.
            plain.Write(BitConverter.GetBytes(Checksum(fields.ToArray())));
            fields.WriteTo(plain);
            using Aes aes = Aes.Create();
            aes.Key = _key;
            // EncryptCbc pads with PKCS7 by default, so the output is a whole number of 16-byte
            // blocks. For example, 40 plain bytes pad to 48, which become 96 hex digits. The IV
            // must be the same one Decode uses.
            return Convert.ToHexString(aes.EncryptCbc(plain.ToArray(), new byte[16]));
        }

        /// <summary>
        /// Throws FormatException for text that is not an ID of this kind or whose checksum fails.
        /// </summary>
        private static BinaryReader Decode(string id, byte kind, out int checksum)
        {
            byte[] plain;
            try
            {
                using Aes aes = Aes.Create();
                aes.Key = _key;
                // Surrounding whitespace is trimmed. Text that isn't even-length hexadecimal makes
                // Convert.FromHexString throw its own FormatException, which is not caught here.
                plain = aes.DecryptCbc(Convert.FromHexString(id.Trim()), new byte[16]);
            }
            catch (CryptographicException)
            {
                // A decryption failure, such as bad padding, is reported as the same checksum
                // FormatException as a content mismatch.
                throw new FormatException("The ID's checksum failed.");
            }
            // The out value is set before validation, so it is 0 when the plaintext is too short
            // to hold a checksum.
            checksum = plain.Length > 5 ? BitConverter.ToInt32(plain, 0) : 0;
            // At least 6 bytes are required: the 4-byte checksum, the kind byte and one field
            // byte. The checksum covers everything from the kind byte on, just as Encode computed
            // it.
            if (plain.Length <= 5 || checksum != Checksum(plain[4..]) || plain[4] != kind)
            {
                throw new FormatException("The ID's checksum failed.");
            }
            // The reader skips the checksum and kind. It uses UTF-8 to match the writer, so
            // length-prefixed strings read back unchanged.
            return new BinaryReader(new MemoryStream(plain, 5, plain.Length - 5), Encoding.UTF8);
        }

        private static int Checksum(byte[] fields)
        {
            // The checksum is the first four bytes of the SHA-256 hash, read as an Int32 in the
            // platform's byte order.
            return BitConverter.ToInt32(SHA256.HashData(fields), 0);
        }
    }
}
