// Part of the replacement of the BytexDigital.BattlEye.Rcon NuGet package, which no registry here serves:
// the BattlEye RCon packet, "BE", the CRC-32 of all after it, 0xFF, then the payload.
using System;
using System.IO.Hashing;
using System.Text;

namespace BytexDigital.BattlEye.Rcon
{
    internal static class BePacket
    {
        public static byte[] Build(byte[] head, string text = "")
        {
            byte[] body = [0xFF, .. head, .. Encoding.UTF8.GetBytes(text)];
            return [(byte)'B', (byte)'E', .. Crc32.Hash(body), .. body];
        }

        /// <summary>
        /// The payload of a well-formed packet, else null.
        /// </summary>
        public static byte[] Read(byte[] packet)
        {
            bool valid = packet.Length > 8 && packet[0] == 'B' && packet[1] == 'E' && packet[6] == 0xFF
                && Crc32.HashToUInt32(packet.AsSpan(6)) == BitConverter.ToUInt32(packet, 2);
            return valid ? packet[7..] : null;
        }
    }
}
