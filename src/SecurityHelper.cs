/*
 * Loads the application's settings from a JSON file in the user's roaming AppData folder and turns
 * their stored values back into text with AES. ConfigFileExists creates the folder and a default
 * file the first time. LoadConfiguration then reads that file and passes each field through
 * DecryptString. EncryptString and DecryptString share one static key and IV read from hex strings
 * in the application settings. Each call returns a new SecurityHelper whose properties carry the
 * results, rather than changing the caller.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CoreToken
{
    public class SecurityHelper
    {
        /// <summary>
        /// Parsed once, when the type is first used, from a hex setting. A 64-character hex string
        /// gives 32 bytes, an AES-256 key. Aes accepts only 16, 24 or 32 byte keys, so any other
        /// length throws when the key is assigned in EncryptString or DecryptString.
        /// </summary>
        private static readonly byte[] Key = StringToByteArray(Properties.Settings.Default.keyAES);

        // IV: Vector de inicialización (16 bytes para AES) 32 bytes caracteres en Hexadecimal
        private static readonly byte[] IV = StringToByteArray(Properties.Settings.Default.ivAES);
        /// <summary>
        /// These properties hold results only. TextEncript and TextDecrypt are filled by the crypto
        /// methods, and the rest by LoadConfiguration.
        /// </summary>
        public string TextEncript { get; set; }
        public string TextDecrypt { get; set; }
        public string AccessKey { get; set; }
        public string UrlWs { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Time { get; set; }
        public string StatusProxy { get; set; }
        public string UserProxy { get; set; }
        public string PassProxy { get; set; }
        public string UrlProxy { get; set; }

        /// <summary>
        /// Makes sure the config folder and file exist before anything reads them.
        /// Directory.CreateDirectory on the full path also creates any missing parent folders.
        /// </summary>
        public void ConfigFileExists()
        {
            string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Properties.Settings.Default.appNameTmpFolder);
            string configFileName = Properties.Settings.Default.configFile;
            if (!Directory.Exists(appDataPath))
            {
                // Crea la carpeta si no existe
                Directory.CreateDirectory(appDataPath);
            }

            string filePath = Path.Combine(appDataPath, configFileName);

            // Si el archivo de configuración no existe, créalo
            string defaultContent = @"
            {
                ""claveacceso"": ""5ewg8rwV9IF1WzH5eG6zMxOfZhAmkF0Szm2X7JSngTQ="",
                ""urlws"": ""efqtjxhkIFM3wEpZ2yGW9lAwpucup94ZoRTuggFYakMIjtaBCjveD8VrWZnYHkHJTzCy41vw/kCH+WKwlhJfVg=="",
                ""userws"": ""CLCM48Hvwp18LF1CwcwR2w=="",
                ""passws"": ""l67/DUcHNeeO/HaqzxdN7w=="",
                ""time"": ""1800"",
                ""statusproxy"": ""YfJQP70VZ96Lrxgm8HHKsg=="",
                ""urlproxy"": """",
                ""userproxy"": """",
                ""passproxy"": """"
            }";
            // The default content is written only when no file exists, so a file the user has
            // already edited is never overwritten. Each default value except time is Base64 text
            // meant for DecryptString.
            if (!File.Exists(filePath))
            {
                File.WriteAllText(filePath, defaultContent);
            }
            
        }

        /// <summary>
        /// isProxy chooses which group of fields to decrypt, either the proxy settings or the
        /// web-service URL, user, password and time. The other group is left null on the returned
        /// object.
        /// </summary>
        public  SecurityHelper LoadConfiguration(bool isProxy=false)
        {
            // Runs first so a missing file is recreated with defaults before it is read. The
            // File.Exists check below only fails if the file disappears in between.
            ConfigFileExists();
            string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Properties.Settings.Default.appNameTmpFolder);
            string configFileName = Properties.Settings.Default.configFile;

            string filePath = Path.Combine(appDataPath, configFileName);

            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("El archivo de configuración no fue encontrado.", filePath);
            }

            string json = File.ReadAllText(filePath);

            try
            {
                dynamic config = JsonConvert.DeserializeObject(json);
                SecurityHelper securityHelper = new SecurityHelper();
                if (isProxy)
                {
                    SecurityHelper decryptedUrlProxy = this.DecryptString(config.urlproxy.ToString());
                    SecurityHelper decryptedUserProxy = this.DecryptString(config.userproxy.ToString());
                    SecurityHelper decryptedPassProxy = this.DecryptString(config.passproxy.ToString());
                    SecurityHelper decryptedStatusProxy = this.DecryptString(config.statusproxy.ToString());
                    securityHelper.StatusProxy = decryptedStatusProxy.TextDecrypt;
                    securityHelper.UrlProxy = decryptedUrlProxy.TextDecrypt;
                    securityHelper.UserProxy = decryptedUserProxy.TextDecrypt;
                    securityHelper.PassProxy = decryptedPassProxy.TextDecrypt;
                }
                else
                {
                    SecurityHelper decryptedUrlWs = this.DecryptString(config.urlws.ToString());
                    SecurityHelper decryptedUserWs = this.DecryptString(config.userws.ToString());
                    SecurityHelper decryptedPassWs = this.DecryptString(config.passws.ToString());
                    // Assigned to this instance as well as to the returned one, so the caller's
                    // own Time also changes. The value is used as stored, without decryption.
                    Time = config.time.ToString();
                    securityHelper.UrlWs = decryptedUrlWs.TextDecrypt;
                    securityHelper.Username = decryptedUserWs.TextDecrypt;
                    securityHelper.Password = decryptedPassWs.TextDecrypt;
                    securityHelper.Time = Time;
                }

                

                return securityHelper;
            }
            catch (JsonException ex)
            {
                throw new ApplicationException("Error al deserializar el archivo de configuración.", ex);
            }
        }

        /// <summary>
        /// Aes.Create defaults to CBC mode with PKCS7 padding. The StreamWriter turns the text into
        /// UTF-8 bytes before encryption, and the ciphertext is returned as Base64 in TextEncript.
        /// </summary>
        public SecurityHelper EncryptString(string plainText)
        {
            SecurityHelper securityHelper = new SecurityHelper();
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = Key;
                aesAlg.IV = IV;

                ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                    {
                        swEncrypt.Write(plainText);
                    }
                    // Read only after the writer and CryptoStream are disposed, because disposing
                    // is what flushes the final padded block. Reading earlier would cut off the
                    // last block.
                    securityHelper.TextEncript = Convert.ToBase64String(msEncrypt.ToArray());
                    return securityHelper;
                }
            }
        }

        /// <summary>
        /// Reverses EncryptString with the same static key, IV and defaults: Base64 text becomes
        /// bytes, AES removes the padding, and the StreamReader decodes the text. A wrong key or
        /// damaged data fails when the padding is checked.
        /// </summary>
        public SecurityHelper DecryptString(string cipherText)
        {
            byte[] cipherTextBytes = Convert.FromBase64String(cipherText);
            SecurityHelper securityHelper = new SecurityHelper();
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = Key;
                aesAlg.IV = IV;

                ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                using (MemoryStream msDecrypt = new MemoryStream(cipherTextBytes))
                using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                {
                    securityHelper.TextDecrypt = srDecrypt.ReadToEnd();
                    return securityHelper;
                }
            }
        }

   
        /// <summary>
        /// Turns each pair of hex digits into one byte, so "0AFF" gives {0x0A, 0xFF}. An odd-length
        /// string throws on the last Substring, and a non-hex digit throws in Convert.ToByte.
        /// </summary>
        static byte[] StringToByteArray(string hex)
        {
            int numberChars = hex.Length;
            byte[] bytes = new byte[numberChars / 2];
            for (int i = 0; i < numberChars; i += 2)
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            return bytes;
        }
    }
}
