/*
 * Saves and loads the launcher's settings object as UTF-8 XML, with the proxy password encrypted
 * in the file and in plain text in memory. WriteParam encrypts the password in the object it is
 * given and then serializes it. ReadParam deserializes, decrypts, and returns a new default object
 * when the file is missing. WriteJreLastModified runs one after the other, so the password is
 * decrypted and encrypted again. EncryptString and DecryptString get their key and IV from
 * GenerateKeyFromPassword, using the same password and fixed salt, so each can read what the other
 * wrote.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace EcoChange
{
    public class EcoChangeParamManager
    {
        /// <summary>
        /// Password passed to GenerateKeyFromPassword for the stored proxy password. If it changes,
        /// values written earlier no longer decrypt, and ReadParam then leaves their Base64 text as
        /// it is.
        /// </summary>
        private static string ENC_PASSWORD = "<ENC_PASSWORD>";

        public static void WriteParam(string paramFile, EcoChangeParam param)
        {
            StreamWriter outSw = null;
            try
            {
                // Encrypt when writing only
                if (!string.IsNullOrEmpty(param.ProxyPassword))
                {
                    // The object passed in is changed in place. After this call the caller's
                    // ProxyPassword holds the Base64 ciphertext, not the plain text.
                    param.ProxyPassword = EncryptString(param.ProxyPassword, ENC_PASSWORD);
                }

                outSw = new StreamWriter(new FileStream(paramFile, FileMode.Create), Encoding.UTF8);
                XmlSerializerNamespaces xmlNs = new XmlSerializerNamespaces();
                // An empty prefix and namespace keep the serializer from adding xsi and xsd
                // declarations to the root element.
                xmlNs.Add(string.Empty, string.Empty);
                XmlSerializer serializer = new XmlSerializer(typeof(EcoChangeParam));
                serializer.Serialize(outSw, param, xmlNs);
            }
            finally
            {
                if (outSw != null)
                {
                    outSw.Flush();
                    outSw.Close();
                }
            }
        }

        public static EcoChangeParam ReadParam(string paramFile)
        {

            if (File.Exists(paramFile))
            {
                FileStream fs = null;
                EcoChangeParam param = null;
                try
                {
                    fs = new FileStream(paramFile, FileMode.Open);
                    XmlSerializer serializer = new XmlSerializer(typeof(EcoChangeParam));
                    param = (EcoChangeParam)serializer.Deserialize(fs);

                    // Decrypt when reading only
                    if (!string.IsNullOrEmpty(param.ProxyPassword))
                    {
                        try
                        {
                            // Input that is not Base64, or that fails the padding check, throws.
                            // The catch then keeps ProxyPassword exactly as it was read.
                            param.ProxyPassword = DecryptString(param.ProxyPassword, ENC_PASSWORD);
                        }
                        catch (Exception)
                        {
                            // This is not the password if it can not be decrypted.
                        }
                    }
                }
                finally
                {
                    if (fs != null)
                    {
                        fs.Close();
                    }
                }

                return param;
            }
            else
            {
                // A missing file gives a default object instead of null, so callers can set fields
                // on the result.
                return new EcoChangeParam();
            }
        }

        public static void WriteJreLastModified(string paramFile, string jreLastModified)
        {
            // Read-modify-write: all other settings are kept. If the file is missing, it is
            // created from a default object that holds only this value.
            EcoChangeParam param = ReadParam(paramFile);
            param.JreLastModified = jreLastModified;
            WriteParam(paramFile, param);
        }

        /// <summary>
        /// RijndaelManaged defaults to a 256-bit key, a 128-bit block, CBC mode and PKCS7 padding.
        /// A 5-byte UTF-8 string pads to one 16-byte block and comes back as 24 Base64 characters.
        /// A 16-byte string pads to 32 bytes, which is 44 characters.
        /// </summary>
        public static string EncryptString(string sourceString, string password)
        {
            // Rijndaelオブジェクトの作成
            RijndaelManaged rijndael = new RijndaelManaged();

            // 共有鍵と初期化ベクタの作成
            byte[] key, iv;
            GenerateKeyFromPassword(
                password, rijndael.KeySize, out key, rijndael.BlockSize, out iv);
            rijndael.Key = key;
            rijndael.IV = iv;

            // 文字列をバイト型配列に変換する
            byte[] strBytes = Encoding.UTF8.GetBytes(sourceString);

            // 暗号化オブジェクトの作成
            ICryptoTransform encryptor = rijndael.CreateEncryptor();

            // バイト型配列を暗号化する
            byte[] encBytes = encryptor.TransformFinalBlock(
                strBytes, 0, strBytes.Length);
            encryptor.Dispose();

            // バイト型配列を文字列に変換して返す
            return System.Convert.ToBase64String(encBytes);
        }

        public static string DecryptString(string sourceString, string password)
        {
            RijndaelManaged rijndael = new RijndaelManaged();

            byte[] key, iv;
            GenerateKeyFromPassword(
                password, rijndael.KeySize, out key, rijndael.BlockSize, out iv);
            rijndael.Key = key;
            rijndael.IV = iv;

            // Non-Base64 input throws here. A wrong key or damaged data throws at
            // TransformFinalBlock when the padding check fails.
            byte[] strBytes = System.Convert.FromBase64String(sourceString);

            ICryptoTransform decryptor = rijndael.CreateDecryptor();

            byte[] decBytes = decryptor.TransformFinalBlock(
                strBytes, 0, strBytes.Length);
            decryptor.Dispose();

            return Encoding.UTF8.GetString(decBytes);
        }

        /// <summary>
        /// Key and IV come from one PBKDF2 stream: the first KeySize/8 bytes (32) become the key
        /// and the next BlockSize/8 bytes (16) become the IV. Salt, iteration count and this order
        /// must stay the same, or stored values stop decrypting.
        /// </summary>
        private static void GenerateKeyFromPassword(
            string password, int keySize, out byte[] key,
            int blockSize, out byte[] iv)
        {
            //saltのバイト型配列
            //サイズに指定はないが、8バイト以上が望ましい
            byte[] salt = Encoding.UTF8.GetBytes("saltは必ず8バイト以上");

            //Rfc2898DeriveBytesオブジェクトを作成する
            Rfc2898DeriveBytes deriveBytes =
                new Rfc2898DeriveBytes(password, salt);
            //暗号化するときと同じ値にする
            deriveBytes.IterationCount = 1000;

            //共有鍵を作成する
            key = deriveBytes.GetBytes(keySize / 8);
            //初期化ベクタを作成する
            iv = deriveBytes.GetBytes(blockSize / 8);
        }
    }
}
