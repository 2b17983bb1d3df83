/*
 * Turns packets into byte buffers and back, and moves packets between structure versions. Reading
 * starts with a 14-byte header: sup (4), sub (4), packetVersion (4) and sError (2). The sup and
 * sub pair is passed to the overridable GetObject/GetLastObject factory to get an empty typed
 * packet, and that packet then fills its fields from the bytes that follow. Writing emits the same
 * header, plus a 2-byte length prefix in ConvertToByteBuff, followed by each field in order.
 * UpConvertPacket and DownConvertPacket compare a packet's version with the last version in which
 * its layout changed.
 */
using System;

namespace NetworkLibrary
{
    using PacketType;

    public class Packet
    {
        public const int MAX_SIZE = 1024;

        public Type packetType = null;

        /// <summary>
        /// The base version ignores packetVersion and returns the newest structure for sup and sub,
        /// so a subclass must override it to build version-specific packets.
        /// </summary>
        public virtual object GetObject(int sup, int sub, int packetVersion)
        {
            return GetLastObject(sup, sub);
        }

        /// <summary>
        /// This is the factory hook that maps a sup/sub pair to a new packet instance. The base
        /// returns null, which makes ConvertToPacket return null and makes UpConvertPacket fail
        /// when it dereferences the result.
        /// </summary>
        public virtual object GetLastObject(int sup, int sub)
        {
            return null;
        }

        /// <summary>
        /// Reads only the header and keeps the whole buffer, header included, as the packet's raw
        /// data; fields stay null, so GetSize reports 0 for the result.
        /// </summary>
        public PKS_PACKET ConvertToRawPacket(byte[] buff)
        {
            if (buff.Length < 14)
            { return null; }

            int sup = Util.ByteArrToInt(buff, 0);
            int sub = Util.ByteArrToInt(buff, 4);
            int packetVersion = Util.ByteArrToInt(buff, 8);
            short sError = Util.ByteArrToShort(buff, 12);

            return new PKS_PACKET(sup, sub, packetVersion, sError, buff);
        }

        /// <summary>
        /// Expects the buffer to start directly at sup, without the 2-byte length prefix that
        /// ConvertToByteBuff writes; the field data is read from offset 14.
        /// </summary>
        public PKS_PACKET ConvertToPacket(byte[] buff)
        {
            if (buff.Length < 14)
            { return null; }

            int sup = Util.ByteArrToInt(buff, 0);
            int sub = Util.ByteArrToInt(buff, 4);
            int packetVersion = Util.ByteArrToInt(buff, 8);
            short sError = Util.ByteArrToShort(buff, 12);

            return ConvertToPacket(buff, 14, sup, sub, packetVersion, sError);
        }

        /// <summary>
        /// Works like the overload above with the header starting at offset. For example, offset 2
        /// skips a length prefix, so the header is read from 2 to 15 and the fields from 16.
        /// </summary>
        public PKS_PACKET ConvertToPacket(byte[] buff, int offset)
        {
            if (buff.Length - offset < 14)
            { return null; }

            int sup = Util.ByteArrToInt(buff, offset);
            int sub = Util.ByteArrToInt(buff, offset + 4);
            int packetVersion = Util.ByteArrToInt(buff, offset + 8);
            short sError = Util.ByteArrToShort(buff, offset + 12);

            return ConvertToPacket(buff, offset + 14, sup, sub, packetVersion, sError);
        }

        public static void assert(bool b, string strMessage)
        {
        }

        /// <summary>
        /// Shared decoder: gets a typed packet from the factory, stamps it with the received error
        /// code and lets its fields read themselves starting at offset.
        /// </summary>
        private PKS_PACKET ConvertToPacket(byte[] buff, int offset, int sup, int sub, int packetVersion, short sError)
        {
            // The received packetVersion goes to the factory so that an override can return the
            // older layout for old senders.
            PKS_PACKET pk = (PKS_PACKET)GetObject(sup, sub, packetVersion);

            try
            {
                if (pk == null)
                {
                    assert(false, string.Format("packet == null {0}:{1}", sup, sub));
                    return null;
                }
                pk.sError = sError;
                // A PString or byte-array field with a negative length throws
                // ArgumentOutOfRangeException, and that is turned into a null result below.
                pk.ToType(buff, offset);
            }
            catch (IndexOutOfRangeException)
            {
                // An index error while a field reads means the buffer is malformed, so the caller
                // gets null instead of a packet that is only partly filled.
                return null;
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }

            return pk;
        }

        /// <summary>
        /// Layout is length (2), sup (4), sub (4), packetVersion (4), sError (2), then the fields.
        /// Example: a packet with one PLong field has GetSize 8, so the buffer is 24 bytes.
        /// </summary>
        public byte[] ConvertToByteBuff(PKS_PACKET packet)
        {
            byte[] buff = new byte[packet.GetSize() + 16];   // length + sup + sub +packetVersion + sError
            // The prefix counts the bytes that follow it; in the 24-byte example it is 22.
            Util.ShortToByteArr((short)(buff.Length - 2), buff, 0);
            Util.IntToByteArr(packet.GetSUP(), buff, 2);
            Util.IntToByteArr(packet.GetSUB(), buff, 6);
            Util.IntToByteArr(packet.GetPacketVersion(), buff, 10);
            Util.ShortToByteArr(packet.sError, buff, 14);
            packet.ToBytes(buff, 16);

            return buff;
        }

        // 패킷 분할시 사용되는 ConvertToByteBuff
        public byte[] ConvertToRawByteBuff(PKS_PACKET packet)
        {
            // Gives the same layout as ConvertToByteBuff without the length prefix, which is
            // exactly what ConvertToPacket(byte[]) reads back.
            byte[] buff = new byte[packet.GetSize() + 14];   // sup + sub +packetVersion + sError
            Util.IntToByteArr(packet.GetSUP(), buff, 0);
            Util.IntToByteArr(packet.GetSUB(), buff, 4);
            Util.IntToByteArr(packet.GetPacketVersion(), buff, 8);
            Util.ShortToByteArr(packet.sError, buff, 12);
            packet.ToBytes(buff, 14);

            return buff;
        }

        /// <summary>
        /// Needs GetLastObject to return a packet for the sup/sub pair. Example: if the newest
        /// last-modified version is 3 and the packet's version is 2, it is converted with
        /// ConvertToNewVerPacket; version 0 fails the base IsAcceptableVersion check and gives
        /// null; version 3 or higher is returned unchanged.
        /// </summary>
        public PKS_PACKET UpConvertPacket(PKS_PACKET oldverPK)
        {
            PKS_PACKET lastestpkt = (PKS_PACKET)GetLastObject(oldverPK.GetSUP(), oldverPK.GetSUB());
            // lastestpkt 는 최신 패킷
            if (lastestpkt.GetLastModifiedVersion() > oldverPK.GetPacketVersion())
            {
                if (!lastestpkt.IsAcceptableVersion(oldverPK.GetPacketVersion()))
                {// 지원되지 않는 버전이다.
                    return null;
                }

                // 구버전 패킷이다.
                return lastestpkt.ConvertToNewVerPacket(oldverPK, oldverPK.GetPacketVersion());
            }
            return oldverPK;
        }

        /// <summary>
        /// Example: if newverPK was last modified in version 3, a target of 2 gives
        /// ConvertToOldVerPacket(2), a target of 3 returns the packet unchanged, and a target
        /// rejected by IsAcceptableVersion gives null.
        /// </summary>
        public PKS_PACKET DownConvertPacket(PKS_PACKET newverPK, int targetVersion)
        {
            // newverPK 는 최신패킷
            if (newverPK.GetLastModifiedVersion() > targetVersion)
            {   // 변경이 있다
                if (!newverPK.IsAcceptableVersion(targetVersion))
                {// 확장되기 이전의 패킷이다.
                    return null;
                }

                // 변경전 패킷으로 내린다.
                return newverPK.ConvertToOldVerPacket(targetVersion);
            }

            return newverPK;
        }

        public static int GetSUP(PKS_PACKET packet)
        {
            return packet.GetSUP();
        }

        public static int GetSUB(PKS_PACKET packet)
        {
            return packet.GetSUB();
        }

        public static int GetPacketVersion(PKS_PACKET packet)
        {
            return packet.GetPacketVersion();
        }

        #region 원시 패킷클래스
        /// <summary>
        /// This is the base packet. Subclasses set up the fields array, and its order defines the
        /// wire layout used by ToBytes, ToType and GetSize.
        /// </summary>
        public class PKS_PACKET : IDisposable
        {
            protected int sup;
            protected int sub;
            protected int packetVersion;
            public short sError;

            /// <summary>
            /// Each entry must be a non-null PrimitiveType before any serialization call, because
            /// the loops below dereference every slot.
            /// </summary>
            protected PrimitiveType[] fields;
            /// <summary>
            /// Set only by the raw-header constructor; it holds the undecoded bytes.
            /// </summary>
            protected byte[] raw;

            private bool disposed = false;

            /// <summary>
            /// Leaves fields null, so the packet serializes to nothing until a subclass assigns
            /// them.
            /// </summary>
            public PKS_PACKET()
            {
                this.packetVersion = GetPacketStructureVersion();
            }

            /// <summary>
            /// The fields array is created with fieldCount null slots, which the subclass must
            /// fill.
            /// </summary>
            public PKS_PACKET(int supi, int subi, int fieldCount = 0)
            {
                this.sup = supi;
                this.sub = subi;
                this.packetVersion = GetPacketStructureVersion();
                this.fields = new PrimitiveType[fieldCount];
            }

            public PKS_PACKET(int supi, int subi, int packetVersioni, short p_sError, byte[] buff)
            {
                this.sup = supi;
                this.sub = subi;
                this.packetVersion = packetVersioni;
                this.sError = p_sError;
                this.raw = buff;
            }

            /// <summary>
            /// Copies into the existing fields and raw arrays rather than replacing them, so this
            /// packet must already have at least as many fields of matching types and a raw array
            /// at least as long as the source's.
            /// </summary>
            public void Copy(PKS_PACKET packet)
            {
                sup = packet.sup;
                sub = packet.sub;
                packetVersion = packet.packetVersion;
                sError = packet.sError;

                if (packet.fields != null)
                {
                    for (int i = 0; i < packet.fields.Length; i++)
                    {
                        fields[i].Assign(packet.fields[i]);
                    }
                }

                if (packet.raw != null)
                {
                    for (int i = 0; i < packet.raw.Length; i++)
                    {
                        raw[i] = packet.raw[i];
                    }
                }

                // The disposed flag is copied too, so copying from a disposed source marks this
                // packet as disposed.
                disposed = packet.disposed;
            }

            #region Implement IDisposable.
            /// <remarks>
            /// GC에 의한 강제 소멸
            /// </remarks>
            ~PKS_PACKET()
            {
                this.Dispose(false);
            }

            public void Dispose()
            {
                this.Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Only drops the references to fields and raw, and runs once; after that the
            /// serialization methods see null fields and do nothing.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (disposed == false)
                {
                    fields = null;
                    raw = null;

                    this.disposed = true;
                }
            }
            #endregion



            /// <summary>
            /// Constructors that are not given a version stamp this value as the packet's version.
            /// </summary>
            public static int GetPacketStructureVersion()
            {
                return 1;
            }


            /// <summary>
            /// Subclasses raise this when their layout changes; UpConvertPacket and
            /// DownConvertPacket compare against it.
            /// </summary>
            public virtual int GetLastModifiedVersion()
            {   // 최종 수정된 버전을 리턴
                return 1;
            }

            /// <summary>
            /// The base accepts any version of 1 or higher; a subclass can narrow this to versions
            /// it can convert.
            /// </summary>
            public virtual bool IsAcceptableVersion(int ver)
            {
                // 제일 처음 버전보다 이전 버전의 패킷은 지원하지 않는다.
                if (ver >= 1)
                    return true;
                return false;
            }


            #region 패킷 정보 읽기 함수
            public int GetSUP()
            {
                return sup;
            }

            public int GetSUB()
            {
                return sub;
            }

            public int GetPacketVersion()
            {
                return packetVersion;
            }

            public byte[] GetRawData()
            {
                return raw;
            }
            #endregion

            /// <summary>
            /// The base has no conversion and passes the source through as it is.
            /// </summary>
            public virtual PKS_PACKET ConvertToNewVerPacket(PKS_PACKET srcPacket, int srcVersion)
            {   // 내부(소스)버전 패킷을  외부(이패킷타입) 버전의 패킷으로 변환한다
                return srcPacket;
            }

            /// <summary>
            /// The base returns itself, so the result keeps the newer layout.
            /// </summary>
            public virtual PKS_PACKET ConvertToOldVerPacket(int targetVersion)
            {
                return this;
            }

            /// <summary>
            /// Fields write in array order through one shared pointer, and each advances it by its
            /// own encoded size, which is why the buffer must be GetSize bytes past offset.
            /// </summary>
            public void ToBytes(byte[] buff, int offset)
            {
                int pointer = offset;

                if (fields != null)
                {
                    for (int i = 0; i < fields.Length; i++)
                    {
                        fields[i].ToBytes(buff, ref pointer);
                    }
                }
            }

            /// <summary>
            /// Mirrors ToBytes field by field; the fields must already exist with the types that
            /// match the incoming layout.
            /// </summary>
            public void ToType(byte[] buff, int offset)
            {
                int pointer = offset;

                if (fields != null)
                {
                    for (int i = 0; i < fields.Length; i++)
                    {
                        fields[i].ToType(buff, ref pointer);
                    }
                }
            }

            // 필드 데이터의 사이즈 계산
            public int GetSize()
            {
                // The sum of the fields' encoded sizes, headers excluded, is what
                // ConvertToByteBuff adds its 16 bytes to.
                int nSize = 0;
                if (fields != null)
                {
                    for (int i = 0; i < fields.Length; i++)
                    {
                        nSize += fields[i].GetSize();
                    }
                }

                return nSize;
            }
        }
        #endregion 원시 패킷클래스
    }
}
