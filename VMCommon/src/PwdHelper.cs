using System;
using System.Text;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;

namespace VMCommon
{
    /// <summary>
    /// Stored share credentials ("user;password"): Base64 of DES-CBC with PKCS7 padding under the
    /// caller's key and IV.
    /// </summary>
    public static class PwdHelper
    {
        public static string DecryptString(string cipherText, byte[] key, byte[] iv)
        {
            byte[] data = Convert.FromBase64String(cipherText);
            var cipher = new PaddedBufferedBlockCipher(new CbcBlockCipher(new DesEngine()), new Pkcs7Padding());
            // KeyParameter, not DesParameters: the latter refuses the weak all-zero key.
            cipher.Init(false, new ParametersWithIV(new KeyParameter(key), iv));
            byte[] plain = cipher.DoFinal(data);
            return Encoding.UTF8.GetString(plain);
        }

        public static string EncryptString(string plainText, byte[] key, byte[] iv)
        {
            var cipher = new PaddedBufferedBlockCipher(new CbcBlockCipher(new DesEngine()), new Pkcs7Padding());
            cipher.Init(true, new ParametersWithIV(new KeyParameter(key), iv));
            return Convert.ToBase64String(cipher.DoFinal(Encoding.UTF8.GetBytes(plainText)));
        }
    }
}
