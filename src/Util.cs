/*
 * Converts numbers to and from little-endian bytes at an offset, and strings to and from UTF-16
 * bytes. BinaryPrimitives and Encoding.Unicode do the work, so byte order is the same on any
 * machine. Each reader and writer views the buffer from the offset to its end.
 */
using System;
using System.Buffers.Binary;
using System.Text;

namespace NetworkLibrary
{
    // 패킷의 바이트 변환 함수. 모든 숫자는 리틀 엔디언으로 쓴다.
    public static class Util
    {
        public static short ByteArrToShort(byte[] buff, int offset)
        {
            // Needs two bytes from offset; a shorter span throws ArgumentOutOfRangeException.
            // Example: bytes 0x0F, 0x00 read as 15.
            return BinaryPrimitives.ReadInt16LittleEndian(buff.AsSpan(offset));
        }

        public static void ShortToByteArr(short value, byte[] buff, int offset)
        {
            // Example: 15 at offset 0 becomes 0x0F then 0x00.
            BinaryPrimitives.WriteInt16LittleEndian(buff.AsSpan(offset), value);
        }

        public static int ByteArrToInt(byte[] buff, int offset)
        {
            return BinaryPrimitives.ReadInt32LittleEndian(buff.AsSpan(offset));
        }

        public static void IntToByteArr(int value, byte[] buff, int offset)
        {
            BinaryPrimitives.WriteInt32LittleEndian(buff.AsSpan(offset), value);
        }

        public static uint ByteArrToUInt(byte[] buff, int offset)
        {
            return BinaryPrimitives.ReadUInt32LittleEndian(buff.AsSpan(offset));
        }

        public static void UIntToByteArr(uint value, byte[] buff, int offset)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(buff.AsSpan(offset), value);
        }

        public static long ByteArrToLong(byte[] buff, int offset)
        {
            return BinaryPrimitives.ReadInt64LittleEndian(buff.AsSpan(offset));
        }

        public static void LongToByteArr(long value, byte[] buff, int offset)
        {
            BinaryPrimitives.WriteInt64LittleEndian(buff.AsSpan(offset), value);
        }

        public static ulong ByteArrToULong(byte[] buff, int offset)
        {
            return BinaryPrimitives.ReadUInt64LittleEndian(buff.AsSpan(offset));
        }

        public static void ULongToByteArr(ulong value, byte[] buff, int offset)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(buff.AsSpan(offset), value);
        }

        public static float ByteArrToFloat(byte[] buff, int offset)
        {
            // The four bytes are the IEEE 754 bit pattern, so 1.5f reads back exactly.
            return BinaryPrimitives.ReadSingleLittleEndian(buff.AsSpan(offset));
        }

        public static void FloatToByteArr(float value, byte[] buff, int offset)
        {
            BinaryPrimitives.WriteSingleLittleEndian(buff.AsSpan(offset), value);
        }

        // 문자열의 UTF-16 바이트 길이
        public static int GetUnicodeLength(string str)
        {
            // Two bytes per UTF-16 code unit: "alice" gives 10, and a surrogate pair counts 4.
            return Encoding.Unicode.GetByteCount(str);
        }

        public static void StringToUnicode(string str, byte[] buff, int offset)
        {
            // Writes no length prefix, so the caller must record the byte count and leave
            // GetUnicodeLength(str) bytes free from offset.
            Encoding.Unicode.GetBytes(str, 0, str.Length, buff, offset);
        }

        public static string UnicodeToString(byte[] buff, int offset, int byteLength)
        {
            // byteLength is in bytes, not characters: 10 bytes decode to five characters.
            return Encoding.Unicode.GetString(buff, offset, byteLength);
        }
    }
}
