/*
 * Stores a string as an AES-encrypted file and reads it back. SetData encodes the string as UTF-8,
 * encrypts it and writes the bytes. GetData reads the bytes, decrypts them, strips a UTF-8 byte
 * order mark and decodes the text. Both directions set the same key and ECB mode on one shared
 * AesManaged before each transform, so GetData can read a file that SetData wrote.
 */
using Alphaleonis.Win32.Filesystem;
using System;
using System.Security.Cryptography;
using System.Text;
using File = Alphaleonis.Win32.Filesystem.File;

namespace ElraTec.License
{
    public class CAesFile
    {
        string m_strFileName;
        private readonly string strKey = "<AES-KEY-16BYTE>";
        private AesManaged m_Aes = new AesManaged();

        public CAesFile(string strFileName)
        {
            m_strFileName = strFileName;
        }

        byte[] Encrypt(byte[] data)
        {
            m_Aes.Key = Key();
            m_Aes.Mode = CipherMode.ECB;
            ICryptoTransform encryptor = m_Aes.CreateEncryptor();


            return encryptor.TransformFinalBlock(data, 0, data.Length);
        }

        private byte[] Decrypt(byte[] data)
        {
            m_Aes.Key = Key();
            m_Aes.Mode = CipherMode.ECB;
            ICryptoTransform encryptor = m_Aes.CreateDecryptor();

            return encryptor.TransformFinalBlock(data, 0, data.Length);
        }

        /// <summary>
        /// The key is the UTF-8 bytes of strKey, so the byte length of that string sets the AES key
        /// size.
        /// </summary>
        protected byte[] Key()
        {
            return Encoding.UTF8.GetBytes(strKey);
        }

        /// <summary>
        /// Requires at least three bytes, since the first three are indexed unconditionally. Only a
        /// leading EF BB BF sequence is removed: for example, a 10-byte array that starts with it
        /// comes back as its last 7 bytes.
        /// </summary>
        public byte[] RemoveBOM(byte[] data)
        {
            if (data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
            {
                byte[] cleanedData = new byte[data.Length - 3];

                Array.Copy(data, 3, cleanedData, 0, cleanedData.Length);
                return cleanedData;
            }

            return data;
        }

        // encypt file and write to file
        public void SetData(string strData)
        {
            CDebug.Info("Encyrpyt File " + m_strFileName);
            byte[] data = Encrypt(Encoding.UTF8.GetBytes(strData));
            
          
            File.WriteAllBytes(m_strFileName, data);
        }

        // read file and decrypt content
        public string GetData()
        {
            CDebug.Info("Decrypt File " + m_strFileName); 
            // Decrypting a damaged file or one with a different key throws CryptographicException.
            // CExport catches that exception around its call.
            byte[] encryptedData = Decrypt(File.ReadAllBytes(m_strFileName));

            // The BOM is stripped so that the decoded string starts with the document text,
            // because callers pass the result straight to XmlDocument.LoadXml.
            encryptedData = RemoveBOM(encryptedData); 
            return Encoding.UTF8.GetString(encryptedData);
        }
    }
}
