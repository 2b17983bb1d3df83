/*
 * Checks packet serialization against LoginPacket and a test-made Packet subclass. The checks
 * cover round trips of every field class, mapping codes to classes, null results for malformed
 * bytes, value copying, key exchange with encryption that leaves the header in clear, and version
 * conversion. Each round trip goes through the length-prefixed buffer with the prefix removed, as
 * Connection delivers it.
 */
using System;
using NetworkLibrary;
using NetworkLibrary.Login;
using NetworkLibrary.PacketType;
using Xunit;

namespace NetworkLibrary.Tests
{
	public class PacketTests
	{
		LoginPacket util = new LoginPacket();

		// Connection hands ConvertToPacket the bytes after the 2-byte length.
		Packet.PKS_PACKET RoundTrip(Packet packetUtil, Packet.PKS_PACKET packet)
		{
			// The first short is the length of the rest: a payload of N bytes gives a buffer of N
			// + 2.
			byte[] buff = packetUtil.ConvertToByteBuff(packet);
			Assert.Equal(buff.Length - 2, Util.ByteArrToShort(buff, 0));
			return packetUtil.ConvertToPacket(buff[2..]);
		}

		[Fact]
		public void LoginRequestRoundTrips()
		{
			var req = new LoginPacket.PKS_CS_REQ_LOGIN();
			req.id.str = "alice";
			req.pw.str = "비밀번호";
			req.devid.str = "device-1";

			var back = Assert.IsType<LoginPacket.PKS_CS_REQ_LOGIN>(RoundTrip(util, req));
			Assert.Equal("alice", back.id.str);
			Assert.Equal("비밀번호", back.pw.str);
			Assert.Equal("device-1", back.devid.str);
		}

		[Fact]
		public void FriendsReplyRoundTripsAllTwentySlots()
		{
			// Ten valid flags and ten ids make the twenty slots; odd indexes get 1.
			var reply = new LoginPacket.PKS_SC_REQ_FRIENDS_WITH_FACEBOOK();
			for (int i = 0; i < 10; i++)
			{
				reply.valid[i].n = (byte)(i % 2);
				reply.id[i].str = "friend" + i;
			}

			var back = Assert.IsType<LoginPacket.PKS_SC_REQ_FRIENDS_WITH_FACEBOOK>(RoundTrip(util, reply));
			for (int i = 0; i < 10; i++)
			{
				Assert.Equal((byte)(i % 2), back.valid[i].n);
				Assert.Equal("friend" + i, back.id[i].str);
			}
		}

		[Fact]
		public void GetObjectMapsCodesToClasses()
		{
			// Sup 0, sub 13, version 1 maps to a class; sub 18 and sup 1 map to nothing.
			Assert.IsType<LoginPacket.PKS_SC_EXIST_FACEBOOK>(util.GetObject(0, 13, 1));
			Assert.Null(util.GetObject(0, 18, 1));
			Assert.Null(util.GetObject(1, 0, 1));
		}

		[Fact]
		public void MalformedBytesGiveNull()
		{
			// 13 bytes, one short of the 14 that the raw path also requires.
			Assert.Null(util.ConvertToPacket(new byte[13]));

			byte[] unknown = util.ConvertToRawByteBuff(new LoginPacket.PKS_CS_REQ_LOGIN());
			// Writes 5 into the first four bytes of the raw buffer, a code the mapping does not
			// know.
			Util.IntToByteArr(5, unknown, 0);
			Assert.Null(util.ConvertToPacket(unknown));

			// id의 길이가 음수
			byte[] negative = util.ConvertToRawByteBuff(new LoginPacket.PKS_CS_REQ_LOGIN());
			// Offset 14, just past the 14-byte minimum, holds the id string's length.
			Util.ShortToByteArr(-2, negative, 14);
			Assert.Null(util.ConvertToPacket(negative));
		}

		[Fact]
		public void OffsetOverloadReadsAfterTheOffset()
		{
			var req = new LoginPacket.PKS_CS_REQ_LOGIN();
			req.id.str = "alice";

			// Offset 2 skips the length prefix of a ConvertToByteBuff buffer.
			var back = Assert.IsType<LoginPacket.PKS_CS_REQ_LOGIN>(util.ConvertToPacket(util.ConvertToByteBuff(req), 2));
			Assert.Equal("alice", back.id.str);
			// 15 bytes minus offset 2 leaves 13, too short.
			Assert.Null(util.ConvertToPacket(new byte[15], 2));
		}

		[Fact]
		public void CopyTakesValuesIntoOwnFields()
		{
			var a = new LoginPacket.PKS_CS_REQ_LOGIN();
			a.id.str = "alice";
			var b = new LoginPacket.PKS_CS_REQ_LOGIN();

			// Copy takes values into b's own fields, so changing a afterwards leaves b unchanged.
			b.Copy(a);
			Assert.Equal("alice", b.id.str);
			a.id.str = "bob";
			Assert.Equal("alice", b.id.str);

			// 비어 있는 바이트 배열도 복사된다.
			var empty = new AllFields();
			// Copying null arrays leaves them null instead of failing.
			empty.Copy(new AllFields());
			Assert.Null(empty.bytes.bytes);
			Assert.Null(empty.sbytes.sbytes);
		}

		[Fact]
		public void KeyExchangeAndEncryptWithAClearHeader()
		{
			var a = new CryptoGraphy();
			var b = new CryptoGraphy();
			byte[] fromA = a.MakeInitPacket();
			byte[] fromB = b.MakeInitPacket();
			// Each side builds an init packet and initializes from the other's; both must succeed.
			Assert.True(a.Initialize(fromB) && b.Initialize(fromA));

			byte[] plain = { 7, 9, 1, 2, 3 };
			// The first two bytes stay clear, as a length header does, and only the rest is
			// encrypted.
			byte[] sent = a.Encrypt(plain, 2);
			Assert.Equal(new byte[] { 7, 9 }, sent[..2]);
			Assert.Equal(plain[2..], b.Decrypt(sent[2..]));
		}

		[Fact]
		public void VersionConversionOfLoginPackets()
		{
			var req = new LoginPacket.PKS_CS_REQ_LOGIN();
			// A login packet at the current structure version passes through both conversions as
			// the same instance.
			Assert.Same(req, util.UpConvertPacket(req));
			Assert.Same(req, util.DownConvertPacket(req, Packet.PKS_PACKET.GetPacketStructureVersion()));

			byte[] old = util.ConvertToRawByteBuff(req);
			// Sets the four bytes at offset 8 to 0, and UpConvertPacket then gives null.
			Util.IntToByteArr(0, old, 8);
			Assert.Null(util.UpConvertPacket(util.ConvertToRawPacket(old)));
		}

		/// <summary>
		/// One member of each field class, with codes 7 and 1; fields lists the members that the
		/// round trip below covers.
		/// </summary>
		class AllFields : Packet.PKS_PACKET
		{
			public PBool b = new PBool();
			public PUInteger ui = new PUInteger();
			public PFloat f = new PFloat();
			public PLong l = new PLong();
			public PULong ul = new PULong();
			public PDateTime time = new PDateTime();
			public PLongString lstr = new PLongString();
			public PByteArray bytes = new PByteArray();
			public PByteArray empty = new PByteArray();
			public PSByteArray sbytes = new PSByteArray();
			public PGuid guid = new PGuid();
			public PArray<PString> names = new PArray<PString>();

			public AllFields() : base(7, 1)
			{
				fields = new PrimitiveType[] { b, ui, f, l, ul, time, lstr, bytes, empty, sbytes, guid, names };
			}
		}

		// 호출자가 자기 메시지 집합을 선언하는 방식 그대로
		class AllFieldsPacket : Packet
		{
			public override object GetObject(int sup, int sub, int packetVersion)
			{
				// Any sub maps to AllFields under sup 7; other codes give null.
				return sup == 7 ? new AllFields() : null;
			}
		}

		[Fact]
		public void EveryFieldClassRoundTrips()
		{
			var sent = new AllFields();
			sent.b.b = true;
			sent.ui.n = uint.MaxValue;
			sent.f.f = 1.5f;
			sent.l.n = long.MinValue;
			sent.ul.n = ulong.MaxValue;
			sent.time.time = new DateTime(2026, 12, 18, 9, 40, 4, DateTimeKind.Utc);
			sent.lstr.str = "긴 문자열";
			sent.bytes.bytes = new byte[] { 1, 2, 255 };
			// An empty array comes back as null, not as a zero-length array.
			sent.empty.bytes = new byte[0];
			sent.sbytes.sbytes = new sbyte[] { -1, 0, 127 };
			sent.guid.guid = Guid.NewGuid();
			sent.names.array = new[] { new PString("a"), new PString("bc") };

			var back = Assert.IsType<AllFields>(RoundTrip(new AllFieldsPacket(), sent));
			Assert.True(back.b.b);
			Assert.Equal(uint.MaxValue, back.ui.n);
			Assert.Equal(1.5f, back.f.f);
			Assert.Equal(long.MinValue, back.l.n);
			Assert.Equal(ulong.MaxValue, back.ul.n);
			Assert.Equal(sent.time.time, back.time.time);
			Assert.Equal("긴 문자열", back.lstr.str);
			Assert.Equal(new byte[] { 1, 2, 255 }, back.bytes.bytes);
			Assert.Null(back.empty.bytes);
			Assert.Equal(new sbyte[] { -1, 0, 127 }, back.sbytes.sbytes);
			Assert.Equal(sent.guid.guid, back.guid.guid);
			Assert.Equal(new[] { "a", "bc" }, Array.ConvertAll(back.names.array, s => s.str));

			// 32767바이트가 넘는 긴 문자열 (패킷 분할용 raw 버퍼)
			var packetUtil = new AllFieldsPacket();
			// 20000 UTF-16 characters make 40000 bytes, more than the 32767 a short length can
			// hold, so only the raw buffer is used.
			sent.lstr.str = new string('가', 20000);
			back = Assert.IsType<AllFields>(packetUtil.ConvertToPacket(packetUtil.ConvertToRawByteBuff(sent)));
			Assert.Equal(sent.lstr.str, back.lstr.str);
		}
	}
}
