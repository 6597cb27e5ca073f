using System;
using System.IO;
using System.Text;
using QuariRen.Core;

namespace QuariRen.Networking
{
    /// <summary>
    /// Constants and bounds for the compact binary networking packet format.
    /// </summary>
    public static class TransportProbe
    {
        /// <summary>
        /// Both magic values must match what the receiver expects; changing either breaks
        /// compatibility.
        /// </summary>
        public const uint FrameMagic = 0x4343_5450;
        public const uint SnapshotMagic = 0x534E_4150;
        public const byte ProtocolVersion = 1;
        public const byte SchemaVersion = 1;

        public const int MaxSnapshotEncodedBytes = 1048576;
        public const int MaxFrameBytes = 65536;
        public const int MaxChunkPayloadBytes = 60000;
        public const int MaxChunksPerSnapshot = 64;
        public const int MaxEntityRecordsPerChunk = 256;
        public const int MaxEntitiesPerSnapshot = 4096;
        public const int MaxFogCells = 1048576;

        public const double AckTimeoutSeconds = 10.0;
        public const double AssemblyTimeoutSeconds = 10.0;

        public const int MaxCommandStructuralBudget = 4096;

        /// <summary>
        /// With a burst of 2 and a refill of 0.2 per second, at most 2 recovery requests are
        /// accepted back to back, then one every 5 seconds.
        /// </summary>
        public const double RecoveryTokenBurst = 2.0;
        public const double RecoveryTokenRefillPerSecond = 0.2;

        /// <summary>
        /// Checks if the string contains only ASCII characters (0-127) and is within length bounds.
        /// </summary>
        public static bool IsAsciiString(string value, int maxLength)
        {
            if (value == null) return false;
            // Empty strings are rejected, matching the non-empty requirement for binding strings.
            if (value.Length == 0 || value.Length > maxLength)
                return false;

            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] > 127) return false; // Non-ASCII char -> reject
            }
            return true;
        }

        /// <summary>
        /// Serializes a string to UTF8, rejecting it if its byte length exceeds maxBytes.
        /// </summary>
        public static void WriteCappedUtf8(BinaryWriter writer, string value, int maxBytes)
        {
            // Null and empty strings are both written as length 0, and ReadCappedUtf8 returns
            // empty for that length. Null therefore does not survive the round trip.
            if (string.IsNullOrEmpty(value))
            {
                writer.Write((ushort)0);
                return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            // The limit applies to the encoded UTF-8 byte count, not the character count; the
            // prefix is a ushort.
            if (bytes.Length > maxBytes)
            {
                throw new ArgumentException("UTF8 string exceeds maximum byte limit: " + maxBytes);
            }
            writer.Write((ushort)bytes.Length);
            writer.Write(bytes);
        }

        /// <summary>
        /// Reads a UTF8 string, rejecting it if the byte length indicator read from the stream exceeds maxBytes.
        /// Allocation is safely bounded prior to reading the bytes.
        /// </summary>
        public static string ReadCappedUtf8(BinaryReader reader, int maxBytes)
        {
            ushort length = reader.ReadUInt16();
            // The length is checked before anything is allocated, so a large prefix cannot force a
            // big buffer.
            if (length > maxBytes)
            {
                throw new FormatException("Encoded string length exceeds limit: " + length + " > " + maxBytes);
            }
            if (length == 0)
            {
                return string.Empty;
            }
            byte[] bytes = reader.ReadBytes(length);
            // ReadBytes returns fewer bytes at the end of the stream rather than throwing, so the
            // short read is detected here.
            if (bytes.Length != length)
                throw new EndOfStreamException("Truncated string payload.");
            return Encoding.UTF8.GetString(bytes);
        }

        public static byte[] ComputeSha256(byte[] data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                return sha.ComputeHash(data);
            }
        }

        public static bool ByteArraysEqual(byte[] a, byte[] b)
        {
            if (a == b) return true;
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i]) return false;
            }
            return true;
        }
    }
}
