/*
 * Holds a 160-bit SHA1 digest as two 64-bit numbers and one 32-bit number, or a CRC in the first
 * number with IsCRC set, so components can be compared and used as dictionary keys. The hash-based
 * factory methods end in fromString, which splits a 40-digit hex string into 16, 16 and 8 digits.
 * Equals, equal and GetHashCode look only at the three numbers.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace Yarm.Model
{    
    /// <summary>
    /// Class to handle game and disk identifiers
    /// </summary>
    /// <remarks>This is a value type (it overloads the Equals method)</remarks>
    [Serializable()]
    class Sha1Value
    {
        /// <summary>
        /// Holds the first 16 hex digits of the digest, or the whole CRC for a CRC value.
        /// </summary>
        private Int64 v1 = 0;
        private Int64 v2 = 0;
        private int v3 = 0;

        private bool isCRC = false;

        public bool IsCRC
        {
            get {
                return isCRC;
            }
        }


        /// <summary>
        /// MemberwiseEquals = {v1 = eq(v1) AND v2 = eq(v2) AND v3 = eq(v3)}
        /// </summary>
        /// <param name="v">Value to compare with this instance.</param>
        /// <returns>true if all fields are equals</returns>
        public bool equal(Sha1Value v)
        {
            // IsCRC takes no part in the comparison.
            return (v.v1 == v1 && v.v2 == v2 && v.v3 == v3);
        }

        public static Sha1Value fromCRC(Int64 crc)
        {
            Sha1Value ret = new Sha1Value();
            // v2 and v3 stay zero, so a CRC of 0x1234ABCD prints through ToString as
            // 000000001234ABCD followed by 24 zeros.
            ret.v1 = crc;
            ret.isCRC = true;
            return ret;
        }

        public static Sha1Value fromString(string value)
        {           
            if (value == null) return null;

            Sha1Value sample = new Sha1Value();
            // HexNumber parses the 16 digits as two's complement, so a digest starting with a
            // digit from 8 to F gives a negative v1, and X16 in ToString prints the same digits
            // back.
            sample.v1 = Int64.Parse(value.Substring(0, 16), System.Globalization.NumberStyles.HexNumber); 
            sample.v2 = Int64.Parse(value.Substring(16, 16), System.Globalization.NumberStyles.HexNumber); 
            sample.v3 = Int32.Parse(value.Substring(32), System.Globalization.NumberStyles.HexNumber); 
            return sample;
        }

        public static Sha1Value fromSampleName(string name)
        {
            SHA1 sha = new SHA1CryptoServiceProvider();
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(name);
            // Samples are identified by name: the key is the SHA1 of the UTF-8 bytes of the file
            // name, including its case and extension.
            byte[] hash = sha.ComputeHash(bytes, 0, bytes.Length);
            string value = BitConverter.ToString(hash).Replace("-", "");
            return Sha1Value.fromString(value);
        }

        public static Sha1Value fromSample(GameComponent sample)
        {
            return fromSampleName(sample.Name);
        }

        public static Sha1Value fromBytes(byte[] hash)
        {
            // Expects a 20-byte digest, which gives the 40 hex digits that fromString splits.
            string value = BitConverter.ToString(hash).Replace("-", "");
            return Sha1Value.fromString(value);
        }

        public static Sha1Value fromStream(Stream s)
        {
            SHA1 sha = new SHA1CryptoServiceProvider();

            byte[] buff = new byte[1024];

            while (true)
            {
                int count = s.Read(buff, 0, buff.Length);

                if (count <= 0) break;
                sha.TransformBlock(buff, 0, count, buff, 0);
            }
            sha.TransformFinalBlock(buff, 0, 0);
            string hash = BitConverter.ToString(sha.Hash).Replace("-", "");
            return Sha1Value.fromString(hash);

        }

        public Sha1Value() { }

        public override int GetHashCode()
        {
            // XOR of the three parts. This is consistent with Equals, since both use only v1, v2
            // and v3.
            return v1.GetHashCode() ^ v2.GetHashCode() ^ v3.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            Sha1Value b = obj as Sha1Value;
            return (v3 == b.v3 && v1 == b.v1 && v2 == b.v2);
        }

        public override string ToString()
        {
            // Padded to 16 + 16 + 8 digits, the layout fromString reads back, leading zeros
            // included.
            return string.Format("{0:X16}{1:X16}{2:X8}", v1, v2, v3);
        }
    }
}
