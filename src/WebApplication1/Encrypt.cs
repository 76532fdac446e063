using System.IO;
using System.Security.Cryptography;
using System.Text;


namespace WebApplication1
{
public class Encrypt
{
private static RNGCryptoServiceProvider rngCsp = new RNGCryptoServiceProvider();

  /// <summary>
  /// Returns the ciphertext as decimal byte values, each followed by ", ": bytes 12 and 200 give
  /// "12, 200, ". DecryptString expects this form. An empty plainText throws ArgumentNullException,
  /// just as null does.
  /// </summary>
  public static string EncryptString(string plainText,  byte[] Key, byte[] IV)
  {
      string text = "";
      // Check arguments.
      if (plainText == null || plainText.Length <= 0)
          throw new System.ArgumentNullException("plainText");
      if (Key == null || Key.Length == 0)
          throw new System.ArgumentNullException("Key");
      if (IV == null || IV.Length == 0)
          throw new System.ArgumentNullException("IV");
      byte[] encrypted;

      // Create an Aes object
      // with the specified key and IV.
      using (Aes aesAlg = Aes.Create())
      {
        aesAlg.Key = Key;
        aesAlg.IV = IV;

          // Create an encryptor to perform the stream transform.
          ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);
          // Create the streams used for encryption.
          using (MemoryStream msEncrypt = new MemoryStream())
          {
              // The writer and CryptoStream must be disposed before ToArray so that the final
              // padded block is flushed into msEncrypt.
              using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
              using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
              {
                  //Write all data to the stream.
                  swEncrypt.Write(plainText);
              }
              encrypted = msEncrypt.ToArray();
          }
      }
      foreach (byte b in encrypted)
      {
          text = text + b + ", "; 
      }
      // Return the encrypted bytes from the memory  stream.
      return text;
  }

  /// <summary>
  /// Takes the comma-separated form made by EncryptString; Convert.ToByte accepts the surrounding
  /// spaces. A value outside 0-255 throws OverflowException. Key and IV must be the ones used to
  /// encrypt.
  /// </summary>
  public static string DecryptString(string cipherText, byte[] Key, byte[] IV)
  {
      // Check arguments.
      if (cipherText == null || cipherText.Length <= 0)
          throw new System.ArgumentNullException("cipherText");
      if (Key == null || Key.Length == 0)
          throw new System.ArgumentNullException("Key");
      if (IV == null || IV.Length == 0)
          throw new System.ArgumentNullException("IV");

      // Declare the string used to hold
      // the decrypted text.
      string plainText = null;

      // Declare a list of bytes to hold the cipher text.
      System.Collections.Generic.List<byte> ciphertextBytes = new System.Collections.Generic.List<byte>();
      // Split text.
      string[] strCipherText = cipherText.Split(",");
      foreach (string s in strCipherText)
      {
          if (s != "" && s != " ")
          {
              ciphertextBytes.Add(System.Convert.ToByte(s));
          }
      }
      // Create byte[] that will hold ciphertext.
      byte[] ciphertext = new byte[ciphertextBytes.Count];
      // Put text into array
      for (int i = 0; i < ciphertextBytes.Count; i++)
      {
          ciphertext[i] = ciphertextBytes[i];
      }
      // Create an Aes object
      // with the specified key and IV.
      using (Aes aesAlg = Aes.Create())
      {
          aesAlg.Key = Key;
          aesAlg.IV = IV;

          // Create a decrytor to perform the stream transform.
          ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

          // Create the streams used for decryption.
          using (MemoryStream msDecrypt = new MemoryStream(ciphertext))
          {
              using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
              {
                  using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                  {
                      // Read the decrypted bytes from the decrypting stream
                      // and place them in a string.
                      plainText = srDecrypt.ReadToEnd();
                  }
              }
          }
      }
      return plainText;
  }

        
            /// <summary>
            /// Returns 25 characters from a 62-character alphabet. Bytes 62-255 are drawn again, so
            /// each character is equally likely; about 194 of every 256 draws are rejected.
            /// </summary>
            public static string GenerateToken()
            {
                string x = "";
            for (int i = 1; i <= 25; i++)
            {
                byte[] byteBuffer = new byte[1];
                char c;

                    do
                    {
                    rngCsp.GetBytes(byteBuffer);
                    } while (byteBuffer[0] > ("ABCDEFGHIJKLMNOPQRSTUVWXYZ" + "0123456789" + "abcdefghijklmnopqrstuvwxyz").Length - 1);

                    c = ("ABCDEFGHIJKLMNOPQRSTUVWXYZ" + "0123456789" + "abcdefghijklmnopqrstuvwxyz").ToCharArray()[byteBuffer[0]];

                x = x + c.ToString();
            }
            return x;

        }

        /// <summary>
        /// Returns a fresh random IV of one AES block, 16 bytes.
        /// </summary>
        public static byte[] GenIV()
        {
            using Aes newaes = Aes.Create();
            newaes.GenerateIV();
            return newaes.IV;
        }

        /// <summary>
        /// Returns a fresh random key at the default size of the Aes instance.
        /// </summary>
        public static byte[] GenKey()
        {
            using Aes newaes = Aes.Create();
            newaes.GenerateKey();
            return newaes.Key;
        }
        
    }
}
