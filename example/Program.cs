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
            SecurityHelper security = new SecurityHelper();
            security.ConfigFileExists();
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), CoreToken.Properties.Settings.Default.appNameTmpFolder);
            JObject config = new JObject();
            string[] keys = { "urlws", "userws", "passws", "statusproxy", "urlproxy", "userproxy", "passproxy" };
            string[] values = { args[0], args[1], args[2], "false", "", "", "" };
            for (int i = 0; i < keys.Length; i++)
            {
                config[keys[i]] = security.EncryptString(values[i]).TextEncript;
            }
            config["time"] = "1800";
            File.WriteAllText(Path.Combine(folder, CoreToken.Properties.Settings.Default.configFile), config.ToString());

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
    }
}
