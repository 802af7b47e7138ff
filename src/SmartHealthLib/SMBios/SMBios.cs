using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.SmartHealthLib.SMBios
{
    /// <summary>
    /// Reads the raw SMBIOS table, as WMI's MSSmBios_RawSMBiosTables gives it.
    /// </summary>
    public class SMBios
    {
        private const byte SystemInformationType = 1;
        private const byte EndOfTableType = 127;

        public SMBios() : this(WmiUtils.GetSingleWmiValue<byte[]>(@"root\WMI:MSSmBios_RawSMBiosTables", "SMBiosData"))
        {
        }

        public SMBios(byte[] table)
        {
            System = new SystemInformation { Uuid = ReadSystemUuid(table) };
        }

        public SystemInformation System { get; }

        /// <summary>
        /// The UUID at offset 8 of the System Information structure (type 1), whose first three
        /// fields are little-endian; null when the table has no such structure.
        /// </summary>
        private static string ReadSystemUuid(byte[] table)
        {
            var index = 0;
            while (index + 4 <= table.Length && table[index] != EndOfTableType)
            {
                int length = table[index + 1];
                if (table[index] == SystemInformationType && length >= 0x18 && index + 0x18 <= table.Length)
                {
                    var uuid = new byte[16];
                    Array.Copy(table, index + 8, uuid, 0, 16);
                    return new Guid(uuid).ToString().ToUpperInvariant();
                }

                // The formatted part is followed by its strings, which end with two zero bytes.
                index += length;
                while (index + 1 < table.Length && (table[index] != 0 || table[index + 1] != 0))
                {
                    index++;
                }
                index += 2;
            }

            return null;
        }

        public class SystemInformation
        {
            public string Uuid { get; internal set; }
        }
    }
}
