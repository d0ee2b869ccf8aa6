/*
 * Writes an encrypted service configuration, then imports a certificate through ClassToken and
 * prints either the certificate details or the error fields. The configuration is written first so
 * that the import uses the URL and SOAP account given on the command line. The tests also call
 * WriteConfiguration directly to point the client at their own service.
 */
using System;
using System.IO;
using CoreToken;
using Newtonsoft.Json.Linq;

namespace Example
{
    // Uso: Example.exe urlPKI usuarioSoap claveSoap tipoDocumento documento pin
    public class Program
    {
        public static void Main(string[] args)
        {
            // args[0..2] go into the configuration. ImportCert receives args[4], args[5] and
            // args[3], which is not the command-line order. A missing argument throws
            // IndexOutOfRangeException.
            WriteConfiguration(args[0], args[1], args[2]);

            ClassToken token = new ClassToken().ImportCert(args[4], args[5], args[3]);
            if (token.Success)
            {
                Console.WriteLine("Success: " + token.Success);
                Console.WriteLine("CN: " + token.CN);
                Console.WriteLine("SerialNumber: " + token.SerialNumber);
                Console.WriteLine("InitDate: " + token.InitDate);
                Console.WriteLine("ExpiryDate: " + token.ExpiryDate);
            }
            else
            {
                Console.WriteLine("ErrorMessage: " + token.ErrorMessage);
                Console.WriteLine("ErrorHttp: " + token.ErrorHttp);
            }
        }

        // Escribe el archivo de configuración con los valores cifrados por EncryptString
        public static void WriteConfiguration(string urlws, string userws, string passws, string statusProxy = "false", string urlProxy = "")
        {
            SecurityHelper security = new SecurityHelper();
            // The tests show ConfigFileExists recreating a deleted folder and file, so
            // WriteAllText below has a folder to write into.
            security.ConfigFileExists();
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), CoreToken.Properties.Settings.Default.appNameTmpFolder);
            JObject config = new JObject();
            string[] keys = { "urlws", "userws", "passws", "statusproxy", "urlproxy", "userproxy", "passproxy" };
            // Keys and values pair by index. Proxy user and password are written as empty strings,
            // encrypted like the rest.
            string[] values = { urlws, userws, passws, statusProxy, urlProxy, "", "" };
            for (int i = 0; i < keys.Length; i++)
            {
                config[keys[i]] = security.EncryptString(values[i]).TextEncript;
            }
            // "time" is the only entry stored unencrypted, and LoadConfiguration is expected to
            // return it through Time as "1800".
            config["time"] = "1800";
            // The whole file is replaced on each call, so any earlier values are lost.
            File.WriteAllText(Path.Combine(folder, CoreToken.Properties.Settings.Default.configFile), config.ToString());
        }
    }
}
