/*
 * Wraps System.Numerics.BigInteger behind lower-case Java-style members: parsing from a digit
 * string, small-integer arithmetic, modular exponentiation and a big-endian export of the
 * magnitude.
 */
using System;
using System.Globalization;

namespace MultiTimer
{
    /// <summary>
    /// An arbitrary-size non-negative integer with the member names of the Java-style API that
    /// ApplicationData uses, over System.Numerics.BigInteger.
    /// </summary>
    public class BigInteger
    {
        private readonly System.Numerics.BigInteger _value;

        private BigInteger(System.Numerics.BigInteger value)
        {
            _value = value;
        }

        public BigInteger(BigInteger value) : this(value._value)
        {
        }

        /// <summary>
        /// Reads digits of the given base, e.g. ("1F", 16) is 31.
        /// </summary>
        public BigInteger(string value, int radix)
        {
            // Uses Horner's rule with _value starting at zero, and each character is read as one
            // hex digit. For example, "1F" in base 16 gives 0*16+1 = 1, then 1*16+15 = 31.
            foreach (char c in value)
            {
                int digit = Int32.Parse(c.ToString(), NumberStyles.HexNumber);
                _value = _value * radix + digit;
            }
        }

        public static implicit operator BigInteger(long value)
        {
            return new BigInteger(new System.Numerics.BigInteger(value));
        }

        public static BigInteger operator *(BigInteger left, int right)
        {
            return new BigInteger(left._value * right);
        }

        public static BigInteger operator +(BigInteger left, int right)
        {
            return new BigInteger(left._value + right);
        }

        public BigInteger modPow(BigInteger exponent, BigInteger modulus)
        {
            return new BigInteger(System.Numerics.BigInteger.ModPow(_value, exponent._value, modulus._value));
        }

        /// <summary>
        /// The magnitude's bytes, most significant first.
        /// </summary>
        public byte[] getBytes()
        {
            // ToByteArray is little-endian two's complement, so a value whose top bit is set gains
            // a trailing 0x00 sign byte.
            byte[] bytes = System.Numerics.BigInteger.Abs(_value).ToByteArray();
            int length = bytes.Length;
            // Drops that sign byte but keeps a lone zero byte. 255 gives {FF, 00} and becomes
            // {FF}; 0 stays {00}; 256 gives {00, 01} and becomes {01, 00} after the reversal
            // below.
            if (length > 1 && bytes[length - 1] == 0)
                length--;
            byte[] result = new byte[length];
            for (int i = 0; i < length; i++)
                result[i] = bytes[length - 1 - i];
            return result;
        }
    }
}
