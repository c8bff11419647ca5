/*
 * Reads a whole file as bytes, takes its first 16 bytes as the CBC initialization vector, and
 * decrypts the rest with a fixed key made from ASCII bytes, returning the plaintext as UTF-8 text.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Cryptography.Utility
{
    // *_ENCODED のモデルファイルの復号: 16 byte の IV に続いて、UTF-8 テキストの AES-256-CBC (PKCS7) 暗号文
    public static class AesUtil
    {
        const string Key = "MSViewer-model-file-key-32-bytes";

        public static string DecodeToString(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            using (Aes aes = Aes.Create())
            {
                aes.Key = Encoding.ASCII.GetBytes(Key);
                byte[] iv = new byte[16];
                System.Array.Copy(bytes, iv, 16);
                byte[] plain = aes.DecryptCbc(new System.ArraySegment<byte>(bytes, 16, bytes.Length - 16), iv, PaddingMode.PKCS7);
                return Encoding.UTF8.GetString(plain);
            }
        }
    }
}
