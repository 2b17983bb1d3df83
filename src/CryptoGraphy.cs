/*
 * Encrypts and decrypts packets with Rijndael after a key exchange in which each side sends its
 * own ten random key/IV pairs, sealed under a fixed bootstrap key. MakeInitPacket fills the
 * per-slot Rijndael objects and returns the sealed packet. Initialize, which must follow it,
 * decrypts the peer's packet and XORs it into those same slots. After that, Encrypt uses slot
 * m_seedSnd % KEYCOUNT and Decrypt uses slot m_seedRcv % KEYCOUNT, and each advances its counter
 * only on success, so both ends must handle packets in the same order to stay on matching keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace NetworkLibrary
{
    // 암호화 및 복호화에 사용되는 클래스이다.
    public class CryptoGraphy
    {
        /// <summary>
        /// Each key/IV pair takes KEYLEN + BLOCKLEN = 48 bytes in the init packet, so the ten slots
        /// give 480 plaintext bytes.
        /// </summary>
        public const int KEYCOUNT = 10; // 사용되는 키의 수이다.
        public const int KEYLEN = 32;   // 암호화 키의 길이이다.
        public const int BLOCKLEN = 16; // 암호화 블록 길이이다.

        /// <summary>
        /// Only a successful Initialize sets this, and callers can read it through IsInitialized
        /// before using Encrypt or Decrypt.
        /// </summary>
        private bool bInitialized;

        //필수적으로 필요한 객체와 수행에 필요한 객체를 나눠서 생성한다.
        private RijndaelManaged m_rijndaelNormal;       // 초기화용도의 Rijndael
        /// <summary>
        /// Every instance of this class derives the same bootstrap key and IV from the
        /// constructor's fixed formulas, so an init packet sealed by one instance can be opened by
        /// another.
        /// </summary>
        private ICryptoTransform m_decryptorNormal;     // 초기화용도의 Decryptor

        private RijndaelManaged[] m_rijndael;           // 실제 수행에 필요한 Rijndael
        private ICryptoTransform[] m_encryptor;         // 실제 수행에 필요한 Encryptor
        private ICryptoTransform[] m_decryptor;         // 실제 수행에 필요한 Decryptor

        /// <summary>
        /// These counters pick the key slot by modulo KEYCOUNT; Initialize resets them to zero and
        /// they wrap back to zero at int.MaxValue.
        /// </summary>
        private int m_seedRcv;      // Recieve 용도의 순번이다.
        private int m_seedSnd;      // Send 용도의 순번이다.

        //////////////////////////////////////////////////////////////////////////

        public CryptoGraphy()
        {
            bInitialized = false;
            //////////////////////////////////////////////////////////////////////////

            // 필수 객체를 초기화 한다.
            m_rijndaelNormal = new RijndaelManaged();

            // The sizes come from a new RijndaelManaged's defaults, a 32-byte key and a 16-byte
            // IV, which match KEYLEN and BLOCKLEN.
            byte[] initKey = new byte[m_rijndaelNormal.Key.Length];
            byte[] initIV = new byte[m_rijndaelNormal.IV.Length];

            // The formulas depend only on the index, so every instance computes the same bootstrap
            // bytes; the cast to byte keeps only the low eight bits.
            for (int i = 0; i < initKey.Length; i++)
                initKey[i] = (byte)(((i * 6546546) % 35668 + 4512616) / 56 - i);

            for (int i = 0; i < initIV.Length; i++)
                initIV[i] = (byte)(((i * 465465) % 36332 + 78568) / 37 - i);

            m_rijndaelNormal.Key = initKey;
            m_rijndaelNormal.IV = initIV;

            m_decryptorNormal = m_rijndaelNormal.CreateDecryptor();

            //////////////////////////////////////////////////////////////////////////

            m_rijndael = new RijndaelManaged[KEYCOUNT];
            m_encryptor = new ICryptoTransform[KEYCOUNT];
            m_decryptor = new ICryptoTransform[KEYCOUNT];
        }

        public bool IsInitialized()
        {
            return bInitialized;
        }
        //////////////////////////////////////////////////////////////////////////
        // NOTE : 초기화 관련 함수들
        public byte[] MakeInitPacket()
        {
            List<byte> myKeyStream = new List<byte>();
            // 난수 생성 객체로부터 KEYCOUNT만큼의 키와 IV를 만든다. 최종 LEN은 KEYCOUNT * 48이다.
            for (int i = 0; i < KEYCOUNT; i++)
            {
                // Each call replaces all ten slots with fresh random keys and IVs, and Initialize
                // later mixes the peer's values into these same objects.
                m_rijndael[i] = new RijndaelManaged();
                m_rijndael[i].GenerateKey();
                m_rijndael[i].GenerateIV();

                myKeyStream.AddRange(m_rijndael[i].Key);
                myKeyStream.AddRange(m_rijndael[i].IV);
            }

            // 리스트에는 키들의 전체 스트림이 들어있으며, 이것을 보내기 전 초기화 키로서 암호화해준다.
            ICryptoTransform encryptorNormal = m_rijndaelNormal.CreateEncryptor();

            // Under the default PKCS7 padding, 480 bytes is already a multiple of 16, so a full
            // padding block is added and the result is 496 bytes.
            return encryptorNormal.TransformFinalBlock(myKeyStream.ToArray(), 0, myKeyStream.Count);
        }

        public bool Initialize(byte[] initPacket)
        {
            if (initPacket == null || initPacket.Length == 0)
                return false;

            // 496 is exactly what MakeInitPacket produces (480 bytes plus one 16-byte padding
            // block), so any other length is rejected before decryption.
            if (initPacket.Length != 496)
                return false;

            try 
            { 
                // A wrong bootstrap key or bad padding throws CryptographicException, which
                // becomes a false result with no slot changed.
                initPacket = m_decryptorNormal.TransformFinalBlock(initPacket, 0, initPacket.Length);
            }
            catch (CryptographicException) 
            { 
                return false; 
            }

            // 암호화 서비스 제공객체를 만들고 키를 입력한다.
            for (int i = 0; i < KEYCOUNT; i++)
            {
                // MakeInitPacket must have filled m_rijndael[i] first. Slot i's final key is this
                // side's random key XOR the peer's bytes at offset i * 48. For example, slot 2
                // reads bytes 96..127 for the key and 128..143 for the IV. If the peer does the
                // same with this side's packet, XOR's symmetry gives both ends identical keys.
                byte[] key = m_rijndael[i].Key;
                for (int j = 0; j < key.Length; j++)
                    key[j] ^= initPacket[i * 48 + j];
                
                byte[] IV = m_rijndael[i].IV;

                for (int j = 0; j < IV.Length; j++)
                    IV[j] ^= initPacket[i * 48 + KEYLEN + j];

                // The combined arrays are written back through the setters so that the slot
                // actually uses the mixed key and IV.
                m_rijndael[i].Key = key;
                m_rijndael[i].IV = IV;

                m_encryptor[i] = m_rijndael[i].CreateEncryptor();
                m_decryptor[i] = m_rijndael[i].CreateDecryptor();
            }
            
            // 초기 시드를 설정한다.
            m_seedSnd = 0;
            m_seedRcv = 0;
            
            bInitialized = true;

            return true;
        }

        //////////////////////////////////////////////////////////////////////////

        public byte[] Encrypt(byte[] spacket)
        {
            // Returns null when the current slot was never filled, that is, before MakeInitPacket
            // has run.
            if (m_rijndael[m_seedSnd % KEYCOUNT] == null)
                return null;

            try
            {
                // 전체를 암호화하여 spacket에 저장한다.
                spacket = m_rijndael[m_seedSnd % KEYCOUNT].CreateEncryptor().TransformFinalBlock(spacket, 0, spacket.Length);
            }
            catch (CryptographicException)
            {
                // On failure the send counter is not advanced, so the next call uses the same slot
                // again.
                return null;
            }

            //////////////////////////////////////////////////////////////////////////

            ++m_seedSnd;
            // Wrapping keeps the counter non-negative, so the modulo stays a valid index. For
            // example, after 12 successful sends the counter is 12 and the next packet uses slot
            // 2.
            if (m_seedSnd == int.MaxValue)
                m_seedSnd = 0;

            //////////////////////////////////////////////////////////////////////////

            return spacket;
        }

        public byte[] Encrypt(byte[] spacket, int offset)
        {
            if (m_rijndael[m_seedSnd % KEYCOUNT] == null)
                return null;

            // The input is kept here because spacket is reassigned to the ciphertext while the
            // clear header still has to be copied from the input.
            byte[] plain = spacket;
            try
            {
                // 앞의 offset 바이트를 제외한 나머지를 암호화하여 spacket에 저장한다.
                spacket = m_rijndael[m_seedSnd % KEYCOUNT].CreateEncryptor().TransformFinalBlock(spacket, offset, spacket.Length - offset);
            }
            catch (CryptographicException)
            {
                return null;
            }

            // For example, a 20-byte packet with offset 4 has its last 16 bytes padded and
            // encrypted to 32 bytes, giving 4 clear bytes plus 32, or 36 in all.
            byte[] encPacket = new byte[spacket.Length + offset];

            // 앞의 offset 바이트는 암호화하지 않은 그대로 둔다.
            Array.Copy(plain, encPacket, offset);
            spacket.CopyTo(encPacket, offset);

            //////////////////////////////////////////////////////////////////////////

            ++m_seedSnd;
            if (m_seedSnd == int.MaxValue)
                m_seedSnd = 0;

            //////////////////////////////////////////////////////////////////////////

            return encPacket;
        }

        //////////////////////////////////////////////////////////////////////////

        public byte[] Decrypt(byte[] spacket)
        {
            // 패킷 프로토콜이 무분별하게 들어오는 경우를 배제한다.
            if (spacket.Length % BLOCKLEN != 0)
                return null;

            if (m_rijndael[m_seedSnd % KEYCOUNT] == null)
                return null;

            // Output from Encrypt is a whole number of 16-byte blocks under CBC with PKCS7, so a
            // length such as 33 was already turned away above without touching the counter.
            try
            {
                // 전체를 복호화하여 spacket에 저장한다.
                spacket = m_rijndael[m_seedRcv % KEYCOUNT].CreateDecryptor().TransformFinalBlock(spacket, 0, spacket.Length);
            }
            catch (CryptographicException)
            {
                // A failed decryption leaves m_seedRcv unchanged, so a rejected packet does not
                // shift the slot chosen for the next one.
                return null;
            }

            //////////////////////////////////////////////////////////////////////////

            ++m_seedRcv;
            if (m_seedRcv == int.MaxValue)
                m_seedRcv = 0;

            //////////////////////////////////////////////////////////////////////////

            return spacket;
        }

        //릴레이시 패킷 조작 방지.
        public void IncreaseReceiveSeed()
        {
            // Moves the receive counter on without decrypting, which keeps slot selection in step
            // with a sender whose packet was passed along without going through Decrypt. Unlike
            // Decrypt, it does not wrap at int.MaxValue.
            ++m_seedRcv;
        }

        //////////////////////////////////////////////////////////////////////////
    }
}
