/*
 * Base for packet fields that write themselves into a buffer, read themselves back, report their
 * size and copy values.
 */
namespace NetworkLibrary.PacketType
{
    // 패킷 필드 타입의 기반 클래스
    public abstract class PrimitiveType
    {
        public abstract void ToBytes(byte[] buff, ref int pointer);

        public abstract void ToType(byte[] buff, ref int pointer);

        public abstract int GetSize();

        public abstract void Assign(PrimitiveType value);
    }
}
