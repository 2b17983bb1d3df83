/*
 * Wire encodings for single packet field values, each a PrimitiveType that writes itself at a
 * shared pointer, reads itself back, reports its encoded size and copies from another instance of
 * the same type. Fixed-size types use 1, 4, 8 or 16 bytes. Strings carry a 2-byte length prefix,
 * byte arrays a 4-byte length, and PArray a 2-byte element count followed by its elements. Reads
 * and writes that would overrun the buffer are skipped, but the pointer usually still advances by
 * the declared size. This keeps later fields aligned with the layout that GetSize predicts. Each
 * Assign casts its argument with as, so passing a different PrimitiveType subclass gives a null
 * and a NullReferenceException.
 */
using System;

namespace NetworkLibrary.PacketType
{
    public class PBool : PrimitiveType
    {
        public bool b;

        public PBool()
        {
            this.b = false;
        }

        public PBool(bool bi)
        {
            this.b = bi;
        }

        /// <summary>
        /// Writes 0x01 for true and 0x00 for false.
        /// </summary>
        public override void ToBytes(byte[] buff, ref int pointer)
        {
            // 주의. 임시코드.
            if (buff.Length >= pointer + 1)
                buff[pointer] = (b == true ? (byte)0x01 : (byte)0x00);

            // The pointer advances even when the byte was not written, so the following fields
            // keep their expected offsets.
            pointer++;
        }

        public override void ToType(byte[] buff, ref int pointer)
        {
            // Only the byte 0x01 reads as true; every other value, including 0x02, gives false.
            if (buff.Length >= pointer + 1)
                b = (buff[pointer] == 0x01);

            pointer++;
        }

        public override int GetSize()
        {
            return 1;
        }

        public override void Assign(PrimitiveType value)
        {
            PBool n = value as PBool;

            b = n.b;
        }
    }

    public class PByte : PrimitiveType
    {
        public byte n;

        public PByte()
        {
            this.n = 0;
        }

        public PByte(byte ni)
        {
            this.n = ni;
        }

        /// <summary>
        /// Writes one byte when it fits and always consumes one position.
        /// </summary>
        public override void ToBytes(byte[] buff, ref int pointer)
        {
            if (buff.Length >= pointer + 1)
                buff[pointer] = n;

            pointer++;
        }

        public override void ToType(byte[] buff, ref int pointer)
        {
            if (buff.Length >= pointer + 1)
                n = buff[pointer];

            pointer++;
        }

        public override int GetSize()
        {
            return 1;
        }

        public override void Assign(PrimitiveType value)
        {
            PByte n = value as PByte;

            this.n = n.n;
        }
    }

    public class PUInteger : PrimitiveType
    {
        public uint n;

        public PUInteger()
        {
            this.n = 0;
        }

        public PUInteger(uint ni)
        {
            this.n = ni;
        }

        /// <summary>
        /// Encodes through Util in 4 bytes; a write that does not fit is skipped, but the 4 bytes
        /// are still counted.
        /// </summary>
        public override void ToBytes(byte[] buff, ref int pointer)
        {
            if (buff.Length >= pointer + 4)
                Util.UIntToByteArr(n, buff, pointer);

            pointer += 4;
        }

        public override void ToType(byte[] buff, ref int pointer)
        {
            // When fewer than 4 bytes remain, n keeps its previous value.
            if (buff.Length >= pointer + 4)
                n = Util.ByteArrToUInt(buff, pointer);

            pointer += 4;
        }

        public override int GetSize()
        {
            return 4;
        }

        public override void Assign(PrimitiveType value)
        {
            PUInteger n = value as PUInteger;

            this.n = n.n;
        }
    }
    public class PFloat : PrimitiveType
    {
        public float f;

        public PFloat()
        {
            this.f = 0;
        }

        public PFloat(float fi)
        {
            this.f = fi;
        }

        /// <summary>
        /// Uses 4 bytes through Util.FloatToByteArr, with the same skip-but-advance rule as the
        /// integer types.
        /// </summary>
        public override void ToBytes(byte[] buff, ref int pointer)
        {
            if (buff.Length >= pointer + 4)
                Util.FloatToByteArr(f, buff, pointer);

            pointer += 4;
        }

        public override void ToType(byte[] buff, ref int pointer)
        {
            if (buff.Length >= pointer + 4)
                f = Util.ByteArrToFloat(buff, pointer);

            pointer += 4;
        }

        public override int GetSize()
        {
            return 4;
        }

        public override void Assign(PrimitiveType value)
        {
            PFloat n = value as PFloat;

            f = n.f;
        }
    }
    public class PLong : PrimitiveType
    {
        public long n;

        public PLong()
        {
            this.n = 0;
        }

        public PLong(long ni)
        {
            this.n = ni;
        }

        /// <summary>
        /// Uses 8 bytes; a read or write that does not fit leaves the value or the buffer untouched
        /// and still moves the pointer by 8.
        /// </summary>
        public override void ToBytes(byte[] buff, ref int pointer)
        {
            if (buff.Length >= pointer + 8)
                Util.LongToByteArr(n, buff, pointer);

            pointer += 8;
        }

        public override void ToType(byte[] buff, ref int pointer)
        {
            if (buff.Length >= pointer + 8)
                n = Util.ByteArrToLong(buff, pointer);

            pointer += 8;
        }

        public override int GetSize()
        {
            return 8;
        }

        public override void Assign(PrimitiveType value)
        {
            PLong n = value as PLong;

            this.n = n.n;
        }
    }
    public class PULong : PrimitiveType
    {
        public ulong n;

        public PULong()
        {
            this.n = 0;
        }

        public PULong(ulong ni)
        {
            this.n = ni;
        }

        /// <summary>
        /// Unsigned counterpart of PLong, also 8 bytes.
        /// </summary>
        public override void ToBytes(byte[] buff, ref int pointer)
        {
            if (buff.Length >= pointer + 8)
                Util.ULongToByteArr(n, buff, pointer);

            pointer += 8;
        }

        public override void ToType(byte[] buff, ref int pointer)
        {
            if (buff.Length >= pointer + 8)
                n = Util.ByteArrToULong(buff, pointer);

            pointer += 8;
        }

        public override int GetSize()
        {
            return 8;
        }

        public override void Assign(PrimitiveType value)
        {
            PULong n = value as PULong;

            this.n = n.n;
        }
    }
    public class PDateTime : PrimitiveType
    {
        public DateTime time;

        public PDateTime()
        {
            // Default value used when no time is given.
            this.time = new DateTime(1900, 1, 1); // Noti. 임시코드
        }

        public PDateTime(DateTime timei)
        {
            this.time = timei;
        }

        public override void ToBytes(byte[] buff, ref int pointer)
        {
            // DateTime.ToBinary packs ticks and Kind into one long, so FromBinary in ToType
            // restores both.
            if (buff.Length >= pointer + 8)
                Util.LongToByteArr(time.ToBinary(), buff, pointer);

            pointer += 8;
        }

        public override void ToType(byte[] buff, ref int pointer)
        {
            if (buff.Length >= pointer + 8)
                time = DateTime.FromBinary(Util.ByteArrToLong(buff, pointer));

            pointer += 8;
        }

        public override int GetSize()
        {
            return 8;
        }

        public override void Assign(PrimitiveType value)
        {
            PDateTime n = value as PDateTime;

            time = n.time;
        }
    }

    /// <summary>
    /// Length-prefixed string: a 2-byte signed length read from Util.GetUnicodeLength, followed by
    /// that many encoded bytes.
    /// </summary>
    public class PString : PrimitiveType
    {
        public string str;

        public PString()
        {
            this.str = "";
        }

        /// <summary>
        /// A null argument becomes an empty string, so a string built here never takes the null
        /// branch of ToBytes.
        /// </summary>
        public PString(string stri)
        {
            if (stri != null)
            {
                this.str = stri;
            }
            else
            {
                this.str = "";
            }
        }

        public override void ToBytes(byte[] buff, ref int pointer)
        {
            if (str != null)
            {
                int nLen = Util.GetUnicodeLength(str);

                // The prefix and text are written only when both fit, but the pointer still moves
                // by 2 + nLen.
                if (buff.Length >= pointer + 2 + nLen)
                {
                    // Round trips hold only for lengths up to 32767; a larger value casts to a
                    // negative short, which ToType rejects.
                    Util.ShortToByteArr((short)nLen, buff, pointer);
                    Util.StringToUnicode(str, buff, pointer + 2);
                }

                pointer += 2;
                pointer += nLen;
            }
            else
            {
                if (buff.Length >= pointer + 2)
                    Util.ShortToByteArr(0, buff, pointer);

                pointer += 2;
            }
        }

        public override void ToType(byte[] buff, ref int pointer)
        {
            // With fewer than 2 bytes left, nothing is read and the pointer stays put.
            if (buff.Length >= pointer + 2)
            {
                int nLen = Util.ByteArrToShort(buff, pointer);

                // A negative length means corrupt input; the exception reaches ConvertToPacket,
                // which returns null.
                if (nLen < 0)
                    throw new ArgumentOutOfRangeException("buff");

                // When the declared text runs past the buffer, str keeps its old value, yet the
                // pointer still skips nLen bytes.
                if (buff.Length >= pointer + 2 + nLen)
                    str = Util.UnicodeToString(buff, pointer + 2, nLen);

                pointer += 2;
                pointer += nLen;
            }
        }

        public override int GetSize()
        {
            // The encoded size is the Util length plus the 2-byte prefix; a null string is encoded
            // as a prefix of zero.
            if (str != null)
                return Util.GetUnicodeLength(str) + 2;
            else
                return 2;
        }

        public override void Assign(PrimitiveType value)
        {
            PString n = value as PString;

            str = n.str;
        }
    }

    /// <summary>
    /// Same layout as PString, but the 2-byte length is read back as unsigned, so lengths up to
    /// 65535 are allowed.
    /// </summary>
    public class PLongString : PrimitiveType
    {
        public string str;

        public PLongString()
        {
            this.str = "";
        }

        public PLongString(string stri)
        {
            if (stri != null)
            {
                this.str = stri;
            }
            else
            {
                this.str = "";
            }
        }

        public override void ToBytes(byte[] buff, ref int pointer)
        {
            if (str != null)
            {
                int nLen = Util.GetUnicodeLength(str);

                if (buff.Length >= pointer + 2 + nLen)
                {
                    // Lengths above 32767 wrap when cast to short. For example, 40000 is written
                    // as -25536, and the ushort read below turns it back into 40000.
                    Util.ShortToByteArr((short)nLen, buff, pointer);
                    Util.StringToUnicode(str, buff, pointer + 2);
                }

                pointer += 2;
                pointer += nLen;
            }
            else
            {
                if (buff.Length >= pointer + 2)
                    Util.ShortToByteArr(0, buff, pointer);

                pointer += 2;
            }
        }

        public override void ToType(byte[] buff, ref int pointer)
        {
            if (buff.Length >= pointer + 2)
            {
                // 긴 문자열의 길이는 부호 없는 2바이트로 읽는다.
                int nLen = (ushort)Util.ByteArrToShort(buff, pointer);

                if (buff.Length >= pointer + 2 + nLen)
                    str = Util.UnicodeToString(buff, pointer + 2, nLen);

                pointer += 2;
                pointer += nLen;
            }
        }

        public override int GetSize()
        {
            if (str != null)
                return Util.GetUnicodeLength(str) + 2;
            else
                return 2;
        }

        public override void Assign(PrimitiveType value)
        {
            PLongString n = value as PLongString;

            str = n.str;
        }
    }

    /// <summary>
    /// Length-prefixed byte block: a 4-byte signed count followed by the raw bytes.
    /// </summary>
    public class PByteArray : PrimitiveType
    {
        public byte[] bytes;

        public PByteArray()
        {
            this.bytes = null;
        }

        /// <summary>
        /// Keeps a reference to the caller's array rather than a copy.
        /// </summary>
        public PByteArray(byte[] buff)
        {
            this.bytes = buff;
        }

        public override void ToBytes(byte[] buff, ref int pointer)
        {
            int len = 0;
            if (bytes != null)
                len = bytes.Length;

            if (buff.Length >= pointer + 4)
                Util.IntToByteArr(len, buff, pointer);

            // A null array writes a count of 0 and no data, so it reads back as null.
            if (bytes != null && buff.Length >= pointer + 4 + len)
                Buffer.BlockCopy(bytes, 0, buff, pointer + 4, len);

            pointer += 4;
            pointer += len;
        }

        public override void ToType(byte[] buff, ref int pointer)
        {
            if (buff.Length >= pointer + 4)
            {
                // The length comes from input; a negative value throws and makes ConvertToPacket
                // return null.
                int len = Util.ByteArrToInt(buff, pointer);

                if (len < 0)
                    throw new ArgumentOutOfRangeException("buff");

                // A zero length, or one longer than the bytes left, leaves bytes null; the pointer
                // still skips len, so an overlong value pushes the following fields past the end
                // of the buffer.
                if (len > 0 && len <= buff.Length - pointer - 4)
                {
                    this.bytes = new byte[len];
                    Buffer.BlockCopy(buff, pointer + 4, this.bytes, 0, len);
                }
                else
                    this.bytes = null;

                pointer += 4;
                pointer += len;
            }
        }

        public override int GetSize()
        {
            if (bytes != null)
                return bytes.Length + 4;
            else
                return 4;
        }

        public override void Assign(PrimitiveType value)
        {
            PByteArray n = value as PByteArray;

            // Clones the array, so the two instances do not share storage; a null source stays
            // null.
            this.bytes = (byte[])n.bytes?.Clone();
        }
    }

    /// <summary>
    /// Same encoding as PByteArray, for sbyte data.
    /// </summary>
    public class PSByteArray : PrimitiveType
    {
        public sbyte[] sbytes;

        public PSByteArray()
        {
            this.sbytes = null;
        }

        public PSByteArray(sbyte[] buff)
        {
            this.sbytes = buff;
        }

        public override void ToBytes(byte[] buff, ref int pointer)
        {
            int len = 0;
            if (this.sbytes != null)
                len = this.sbytes.Length;

            if (buff.Length >= pointer + 4)
                Util.IntToByteArr(len, buff, pointer);

            if (sbytes != null && buff.Length >= pointer + 4 + len)
                Buffer.BlockCopy(this.sbytes, 0, buff, pointer + 4, len);

            pointer += 4;
            pointer += len;
        }

        public override void ToType(byte[] buff, ref int pointer)
        {
            if (buff.Length >= pointer + 4)
            {
                int len = Util.ByteArrToInt(buff, pointer);

                if (len < 0)
                    throw new ArgumentOutOfRangeException("buff");

                if (len > 0 && len <= buff.Length - pointer - 4)
                {
                    this.sbytes = new sbyte[len];
                    // Buffer.BlockCopy copies raw bytes between byte and sbyte arrays, so each
                    // value keeps its bit pattern.
                    Buffer.BlockCopy(buff, pointer + 4, this.sbytes, 0, len);
                }
                else
                    this.sbytes = null;

                pointer += 4;
                pointer += len;
            }
        }

        public override int GetSize()
        {
            if (this.sbytes != null)
                return this.sbytes.Length + 4;
            else
                return 4;
        }

        public override void Assign(PrimitiveType value)
        {
            PSByteArray n = value as PSByteArray;

            // Clones so that this instance does not share the source's array.
            this.sbytes = (sbyte[])n.sbytes?.Clone();
        }
    }

    public class PGuid : PrimitiveType
    {
        public Guid guid;

        public PGuid()
        {
            guid = Guid.Empty;
        }

        public PGuid(Guid guidi)
        {
            guid = guidi;
        }

        public override void ToBytes(byte[] buff, ref int pointer)
        {
            // Guid.ToByteArray always gives 16 bytes, which are copied in only when they fit.
            if (buff.Length >= pointer + 16)
                Buffer.BlockCopy(guid.ToByteArray(), 0, buff, pointer, 16);

            pointer += 16;
        }

        public override void ToType(byte[] buff, ref int pointer)
        {
            // A new Guid is built even when the buffer is short; it then comes from this untouched
            // array instead of keeping the old value.
            byte[] tmp = new byte[16];
            if (buff.Length >= pointer + 16)
                Buffer.BlockCopy(buff, pointer, tmp, 0, 16);

            guid = new Guid(tmp);
            pointer += 16;
        }

        public override int GetSize()
        {
            return 16;
        }

        public override void Assign(PrimitiveType value)
        {
            PGuid n = value as PGuid;

            guid = n.guid;
        }
    }

    // 배열타입
    public class PArray<T> : PrimitiveType where T : PrimitiveType, new()
    {
        /// <summary>
        /// Elements are encoded one after another after a 2-byte element count.
        /// </summary>
        public T[] array;

        public PArray()
        {
            this.array = null;
        }

        public PArray(T[] arrayi)
        {
            this.array = arrayi;
        }

        public override void ToBytes(byte[] buff, ref int pointer)
        {
            if (array == null)
            {
                // A null array is written as a count of 0, and ToType reads that back as null, so
                // an empty and a null array end up the same on the other side.
                if (buff.Length >= pointer + 2)
                {
                    buff[pointer] = 0;
                    buff[pointer + 1] = 0;
                }
                pointer += 2;
                return;
            }

            if (buff.Length >= pointer + 2)
            {
                // Each element writes itself with the shared pointer, so elements of different
                // sizes, such as strings, follow one another directly.
                Util.ShortToByteArr((short)array.Length, buff, pointer);
            }
            pointer += 2;

            for (int i = 0; i < array.Length; i++)
            {
                array[i].ToBytes(buff, ref pointer);
            }
        }

        public override void ToType(byte[] buff, ref int pointer)
        {
            if (buff.Length >= pointer + 2)
            {
                // The count is signed; a count of zero or less produces a null array.
                int len = Util.ByteArrToShort(buff, pointer);
                pointer += 2;

                // This compares the element count with the bytes left, not their encoded size;
                // each element still bounds-checks its own read.
                if (len > 0 && buff.Length >= pointer + len)
                {
                    this.array = new T[len];

                    for (int i = 0; i < len; i++)
                    {
                        // Elements are created with the new() constraint and then fill themselves
                        // in order.
                        this.array[i] = new T();
                        this.array[i].ToType(buff, ref pointer);
                    }
                }
                else
                    this.array = null;
            }
        }

        public override int GetSize()
        {
            if (this.array == null)
                return 2;
            else
            {
                // The size starts at 2 for the count, and each element adds its own encoded size.
                int i, nSize = 2;

                for (i = 0; i < this.array.Length; i++)
                {
                    nSize += this.array[i].GetSize();
                }

                return nSize;
            }
        }

        public override void Assign(PrimitiveType value)
        {
            PArray<T> n = value as PArray<T>;

            if (n.array == null)
                this.array = null;
            else
                this.array = (T[])n.array.Clone();
        }
    }
}
