/*
 * xUnit tests cover SecurityHelper's string encryption, configuration loading and default-file
 * creation. All of them use the real configuration file under the user's application-data folder,
 * the same file ClassTokenTests rewrites.
 */
using System;
using System.IO;
using Xunit;

// Las pruebas comparten el archivo de configuración, el almacén y el servicio
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CoreToken.Tests
{
    public class SecurityHelperTests
    {
        /// <summary>
        /// This is the same path that WriteConfiguration writes to.
        /// </summary>
        public static readonly string ConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            Properties.Settings.Default.appNameTmpFolder, Properties.Settings.Default.configFile);

        [Fact]
        public void EncryptedTextDecryptsBack()
        {
            SecurityHelper security = new SecurityHelper();
            string cipher = security.EncryptString("clave ñandú").TextEncript;

            // The test only requires the ciphertext to differ from the input and to round-trip
            // text containing non-ASCII characters.
            Assert.NotEqual("clave ñandú", cipher);
            Assert.Equal("clave ñandú", security.DecryptString(cipher).TextDecrypt);
        }

        [Fact]
        public void LoadConfigurationReadsServiceAndProxyValues()
        {
            // LoadConfiguration(false) is expected to return the service values and
            // LoadConfiguration(true) the proxy ones. Proxy user and password come back empty
            // because WriteConfiguration writes them empty.
            Example.Program.WriteConfiguration("http://pki.local/ws", "pkiws", "secreto", "true", "http://proxy.local:3128");

            SecurityHelper service = new SecurityHelper().LoadConfiguration(false);
            SecurityHelper proxy = new SecurityHelper().LoadConfiguration(true);

            Assert.Equal(new[] { "http://pki.local/ws", "pkiws", "secreto", "1800" }, new[] { service.UrlWs, service.Username, service.Password, service.Time });
            Assert.Equal(new[] { "true", "http://proxy.local:3128", "", "" }, new[] { proxy.StatusProxy, proxy.UrlProxy, proxy.UserProxy, proxy.PassProxy });
        }

        [Fact]
        public void ConfigFileExistsWritesDefaultFileOnlyWhenMissing()
        {
            // Deleting the whole folder makes ConfigFileExists recreate both the folder and the
            // file.
            if (Directory.Exists(Path.GetDirectoryName(ConfigPath)))
            {
                Directory.Delete(Path.GetDirectoryName(ConfigPath), true);
            }
            new SecurityHelper().ConfigFileExists();
            string written = File.ReadAllText(ConfigPath);
            Assert.Contains("\"urlws\"", written);

            // "{}" lacks every key, yet the file must survive the second call, which shows only a
            // missing file is replaced.
            File.WriteAllText(ConfigPath, "{}");
            new SecurityHelper().ConfigFileExists();
            Assert.Equal("{}", File.ReadAllText(ConfigPath));
        }

        [Fact]
        public void ConfigurationThatIsNotJsonGivesApplicationException()
        {
            new SecurityHelper().ConfigFileExists();
            // Text that is not JSON is expected to surface as ApplicationException, not as a JSON
            // parser exception.
            File.WriteAllText(ConfigPath, "urlws = http://pki.local/ws");

            Assert.Throws<ApplicationException>(() => new SecurityHelper().LoadConfiguration(false));
        }
    }
}
