/*
 * Decrypts Base64 cipher text with an RSA private key supplied as Base64 of a DER-encoded RSA
 * private key structure. The constructor parses the key once into an RSACryptoServiceProvider.
 * Decrypt then uses that provider and reads the plain bytes as UTF-8.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;
namespace Focus.Authentication
{
    public class RSACryptoService
    {
        RSACryptoServiceProvider
                    _privateKeyRsaProvider;

        /// <summary>
        /// With a null or empty privateKey no provider is created, and every Decrypt call then
        /// throws.
        /// </summary>
        public RSACryptoService(string privateKey, string publicKey = null)
        {
            if (!string.IsNullOrEmpty(privateKey))
            {
                _privateKeyRsaProvider = CreateRsaProviderFromPrivateKey(privateKey);
            }
        }
        public string Decrypt(string cipherText)
        {

            if (_privateKeyRsaProvider == null)
            {
                throw new Exception("_privateKeyRsaProvider is null");
            }

            // Passing false selects PKCS#1 v1.5 padding. Text that is not Base64 fails with
            // FormatException before decryption.
            return Encoding.UTF8.GetString(_privateKeyRsaProvider.Decrypt(Convert.FromBase64String(cipherText), false));
        }
        private RSACryptoServiceProvider CreateRsaProviderFromPrivateKey(string privateKey)
        {
            var privateKeyBits = Convert.FromBase64String(privateKey);

            var rsa = new RSACryptoServiceProvider();
            var RSAparams = new RSAParameters();

            using (BinaryReader binr = new BinaryReader(new
            MemoryStream(privateKeyBits)))
            {
                byte bt = 0;
                ushort twobytes = 0;
                // The parser walks the bytes in a fixed order and rejects any header it does not
                // expect. These first two bytes decide whether one or two further bytes are
                // skipped.
                twobytes = binr.ReadUInt16();
                if (twobytes == 0x8130)
                    binr.ReadByte();
                else if (twobytes == 0x8230)
                    binr.ReadInt16();
                else
                    throw new Exception("Unexpected value read binr.ReadUInt16()");
                // Two fixed values must follow before the integers start.
                twobytes = binr.ReadUInt16();
                if (twobytes != 0x0102)
                    throw new Exception("Unexpected version");
                bt = binr.ReadByte();
                if (bt != 0x00)
                    throw new Exception("Unexpected value read binr.ReadByte()");
                // Each field's length comes from GetIntegerSize, read in this order: modulus,
                // public exponent, private exponent, the two primes, the two prime exponents and
                // the coefficient. Reordering these lines would misassign the fields.
                RSAparams.Modulus = binr.ReadBytes(GetIntegerSize(binr));
                RSAparams.Exponent = binr.ReadBytes(GetIntegerSize(binr));
                RSAparams.D = binr.ReadBytes(GetIntegerSize(binr));
                RSAparams.P = binr.ReadBytes(GetIntegerSize(binr));
                RSAparams.Q = binr.ReadBytes(GetIntegerSize(binr));
                RSAparams.DP = binr.ReadBytes(GetIntegerSize(binr));
                RSAparams.DQ = binr.ReadBytes(GetIntegerSize(binr));
                RSAparams.InverseQ = binr.ReadBytes(GetIntegerSize(binr));
            }
            rsa.ImportParameters(RSAparams);

            return rsa;
        }
        /// <summary>
        /// Expects 0x02 (otherwise it returns 0 having consumed that byte), then a length. 0x81
        /// means one length byte follows, 0x82 means two bytes high-then-low, and any other byte is
        /// itself the length. For example, 82 01 01 gives count 257.
        /// </summary>
        private int GetIntegerSize(BinaryReader binr)
        {
            byte bt = 0;
            byte lowbyte = 0x00;
            byte highbyte = 0x00;
            int count = 0;
            bt = binr.ReadByte();
            if (bt != 0x02)
                return 0;

            bt = binr.ReadByte();

            if (bt == 0x81)
                count = binr.ReadByte();

            else
            if (bt == 0x82)
            {
                highbyte = binr.ReadByte();
                lowbyte = binr.ReadByte();
                byte[] modint = { lowbyte, highbyte, 0x00, 0x00 };
                count = BitConverter.ToInt32(modint, 0);

            }

            else
            {
                count = bt;
            }



            // Leading zero bytes are consumed and not counted. For example, 02 81 81 00 followed
            // by data gives 129 minus 1, which is 128.
            while (binr.ReadByte() == 0x00)
            {
                count -= 1;
            }

            // The loop also consumed the first non-zero byte, so the stream steps back one and
            // ReadBytes starts on it.
            binr.BaseStream.Seek(-1, System.IO.SeekOrigin.Current);

            return count;
        }
        private bool CompareBytearrays(byte[] a, byte[] b)
        {
            if (a.Length != b.Length)
                return false;

            int i = 0;

            foreach (byte c in a)
            {

                if (c != b[i])
                    return false;

                i++;

            }

            return true;
        }



    }
}
