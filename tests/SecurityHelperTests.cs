using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

// Las pruebas comparten el archivo de configuración, el almacén y el servicio
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CoreToken.Tests
{
    public class SecurityHelperTests
    {
        public static readonly string ConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            Properties.Settings.Default.appNameTmpFolder, Properties.Settings.Default.configFile);

        // Escribe el archivo de configuración con los valores cifrados por EncryptString, como lo hace un usuario
        public static void WriteConfiguration(string urlws, string userws, string passws, string statusProxy = "false", string urlProxy = "")
        {
            SecurityHelper security = new SecurityHelper();
            security.ConfigFileExists();
            JObject config = new JObject { ["time"] = "1800" };
            string[] keys = { "urlws", "userws", "passws", "statusproxy", "urlproxy", "userproxy", "passproxy" };
            string[] values = { urlws, userws, passws, statusProxy, urlProxy, "", "" };
            for (int i = 0; i < keys.Length; i++)
            {
                config[keys[i]] = security.EncryptString(values[i]).TextEncript;
            }
            File.WriteAllText(ConfigPath, config.ToString());
        }

        [Fact]
        public void EncryptedTextDecryptsBack()
        {
            SecurityHelper security = new SecurityHelper();
            string cipher = security.EncryptString("clave ñandú").TextEncript;

            Assert.NotEqual("clave ñandú", cipher);
            Assert.Equal("clave ñandú", security.DecryptString(cipher).TextDecrypt);
        }

        [Fact]
        public void LoadConfigurationReadsServiceAndProxyValues()
        {
            WriteConfiguration("http://pki.local/ws", "pkiws", "secreto", "true", "http://proxy.local:3128");

            SecurityHelper service = new SecurityHelper().LoadConfiguration(false);
            SecurityHelper proxy = new SecurityHelper().LoadConfiguration(true);

            Assert.Equal(new[] { "http://pki.local/ws", "pkiws", "secreto", "1800" }, new[] { service.UrlWs, service.Username, service.Password, service.Time });
            Assert.Equal(new[] { "true", "http://proxy.local:3128", "", "" }, new[] { proxy.StatusProxy, proxy.UrlProxy, proxy.UserProxy, proxy.PassProxy });
        }

        [Fact]
        public void ConfigFileExistsWritesDefaultFileOnlyWhenMissing()
        {
            if (Directory.Exists(Path.GetDirectoryName(ConfigPath)))
            {
                Directory.Delete(Path.GetDirectoryName(ConfigPath), true);
            }
            new SecurityHelper().ConfigFileExists();
            string written = File.ReadAllText(ConfigPath);
            Assert.Contains("\"urlws\"", written);

            File.WriteAllText(ConfigPath, "{}");
            new SecurityHelper().ConfigFileExists();
            Assert.Equal("{}", File.ReadAllText(ConfigPath));
        }

        [Fact]
        public void ConfigurationThatIsNotJsonGivesApplicationException()
        {
            new SecurityHelper().ConfigFileExists();
            File.WriteAllText(ConfigPath, "urlws = http://pki.local/ws");

            Assert.Throws<ApplicationException>(() => new SecurityHelper().LoadConfiguration(false));
        }
    }
}
