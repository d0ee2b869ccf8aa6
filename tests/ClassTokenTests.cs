/*
 * xUnit tests run the ClassToken client against the in-process test PKI service. They check its
 * results, the current user's My certificate store and a shared-memory area. PkiServiceFixture
 * starts one service per test class on a free loopback port. Each test's constructor rewrites the
 * configuration file to point at that service. State carries over between tests: PIN changes
 * persist in the service, and imports stay in the store.
 */
using System;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Org.BouncyCastle.X509;
using Xunit;

namespace CoreToken.Tests
{
    // Arranca el servicio PKI de prueba (stubs/PkiServer) en un puerto libre de loopback
    public class PkiServiceFixture : IDisposable
    {
        /// <summary>
        /// The URL ends in a slash because HttpListener prefixes must end with one.
        /// </summary>
        public readonly string Url = "http://127.0.0.1:" + FreePort() + "/pki/";
        readonly HttpListener listener;

        public PkiServiceFixture()
        {
            listener = PkiServer.Program.Start(Url);
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose an unused port. Stopping the probe releases that port for
            // the listener.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            // Closing the listener ends the accept loop on the service's background thread.
            listener.Close();
        }
    }

    public class ClassTokenTests : IClassFixture<PkiServiceFixture>
    {
        const string SoapPassword = "clave-soap-de-prueba";
        readonly string url;

        public ClassTokenTests(PkiServiceFixture service)
        {
            url = service.Url;
            // xUnit builds a new instance for each test, so this runs before every test. That
            // undoes the unreachable URL set in
            // ImportIsRefusedForWrongPinUnreachableServiceAndExpiredCertificate.
            Example.Program.WriteConfiguration(url, "pkiws", SoapPassword);
        }

        static X509Certificate2Collection InStore(X509FindType findType, string value)
        {
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                // validOnly is false, so expired or untrusted certificates are still counted.
                return store.Certificates.Find(findType, value, false);
            }
        }

        [Fact]
        public void ImportAddsCertificateAndHandsSessionToSharedMemory()
        {
            ClassToken token = new ClassToken();
            // The one-second pause separates construction from import. A timestamp taken in the
            // constructor would fall in an earlier second than importedAt and fail the check on
            // fields[8].
            Thread.Sleep(1000);
            // This sortable UTC format makes an ordinal string comparison order by time, at
            // one-second resolution.
            string importedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            ClassToken result = token.ImportCert("1001", "1234", "1");

            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal("Ana Torres", result.CN);
            Assert.True(result.InitDate < result.ExpiryDate);
            Assert.Single(InStore(X509FindType.FindBySerialNumber, result.SerialNumber));

            List<string> fields = new List<string>();
            using (MemoryMappedFile mmf = MemoryMappedFile.OpenExisting("Local\\TokenVirtualPrilaRel"))
            using (MemoryMappedViewAccessor accessor = mmf.CreateViewAccessor())
            {
                // Reads 14 fields, each a 4-byte Int32 length followed by that many UTF-8 bytes.
                // Example: "1001" at position 0 moves the next read to 8.
                for (int position = 0; fields.Count < 14; position += 4 + Encoding.UTF8.GetByteCount(fields.Last()))
                {
                    byte[] field = new byte[accessor.ReadInt32(position)];
                    accessor.ReadArray(position + 4, field, 0, field.Length);
                    fields.Add(Encoding.UTF8.GetString(field));
                }
            }
            // The expected order is service URL, document, document type, PIN, serial and SOAP
            // user.
            Assert.Equal(new[] { url, "1001", "1", "1234", result.SerialNumber, "pkiws" }, fields.Take(6));
            // Fields 6 to 8 are digest, nonce and created. Recomputing the digest with the known
            // password shows the three belong together.
            Assert.Equal(fields[6], new soapAuthHelper().PasswordDigest(fields[7], fields[8], SoapPassword));
            Assert.True(string.CompareOrdinal(fields[8], importedAt) >= 0, "timestamp de la construcción: " + fields[8]);
            byte[] publicKey = new X509CertificateParser().ReadCertificate(Convert.FromBase64String(token.Certx509)).CertificateStructure.SubjectPublicKeyInfo.GetEncoded();
            // Field 9 is the certificate's SubjectPublicKeyInfo in Base64. Line breaks are
            // stripped because it may be wrapped.
            Assert.Equal(Convert.ToBase64String(publicKey), fields[9].Replace("\r", "").Replace("\n", ""));
            // The last four fields equal the proxy values WriteConfiguration writes by default.
            Assert.Equal(new[] { "false", "", "", "" }, fields.Skip(10));
        }

        [Fact]
        public void ImportIsRefusedForWrongPinUnreachableServiceAndExpiredCertificate()
        {
            ClassToken wrongPin = new ClassToken().ImportCert("1001", "0000", "1");
            Assert.False(wrongPin.Success);
            Assert.Equal("Usuario o PIN incorrectos.", wrongPin.ErrorMessage);
            // A wrong PIN comes back as success false without a fault, so ErrorHttp stays false.
            // The unreachable case gives the same message, and only ErrorHttp tells the two apart.
            Assert.False(wrongPin.ErrorHttp);

            // This user's certificate is issued already expired, so the import must fail and leave
            // nothing in the store.
            ClassToken expired = new ClassToken().ImportCert("1003", "4321", "1");
            Assert.False(expired.Success);
            Assert.StartsWith("El certificado está vencido. Expiró el ", expired.ErrorMessage);
            Assert.Empty(InStore(X509FindType.FindBySubjectName, "Marta Vega"));

            // A freshly probed port has no listener, so the connection fails and the client
            // reports ErrorHttp.
            Example.Program.WriteConfiguration("http://127.0.0.1:" + PkiServiceFixture.FreePort() + "/pki/", "pkiws", SoapPassword);
            ClassToken unreachable = new ClassToken().ImportCert("1001", "1234", "1");
            Assert.False(unreachable.Success);
            Assert.Equal("Usuario o PIN incorrectos.", unreachable.ErrorMessage);
            Assert.True(unreachable.ErrorHttp);
        }

        [Fact]
        public void TwoFactorUserImportsAfterConfiguringAuthentication()
        {
            // A two-factor user is refused on the first import but still gets the serial and the
            // AuthOTPGoogle flag.
            ClassToken first = new ClassToken().ImportCert("1002", "5678", "1");
            Assert.False(first.Success);
            Assert.Equal("true", first.AuthOTPGoogle);
            Assert.Equal("El certificado requiere autenticación de doble factor", first.ErrorMessage);
            Assert.NotEmpty(first.SerialNumber);

            Assert.True(new ClassToken().ConfigurationAuth("otpauth://totp/Luis?secret=JBSWY3DP", 1, "1002"));
            // After configuration, GetCert returns the stored value through AuthGoogle.
            Assert.Equal("otpauth://totp/Luis?secret=JBSWY3DP", new ClassToken().ImportCert("1002", "5678", "1").AuthGoogle);

            // Passing authGoogle true is what lets this import succeed.
            ClassToken imported = new ClassToken().ImportCert("1002", "5678", "1", authGoogle: true);
            Assert.True(imported.Success, imported.ErrorMessage);
            Assert.Equal("Luis Rojas", imported.CN);
        }

        [Fact]
        public void ChangedPinReplacesTheOldOne()
        {
            // A wrong current PIN fails and leaves the PIN unchanged.
            Assert.False(new ClassToken().ChangeUserPIN("0000", "2468", "1", "1001").Success);
            Assert.True(new ClassToken().ChangeUserPIN("1234", "2468", "1", "1001").Success);

            Assert.False(new ClassToken().ImportCert("1001", "1234", "1").Success);
            Assert.True(new ClassToken().ImportCert("1001", "2468", "1").Success);
            // The service keeps PIN changes in memory for the whole fixture, so the original PIN
            // is restored for the other tests.
            new ClassToken().ChangeUserPIN("2468", "1234", "1", "1001");
        }

        [Fact]
        public void RemoveBySerialAndBySubjectEmptyTheStore()
        {
            ClassToken token = new ClassToken();
            string serial = token.ImportCert("1001", "1234", "1").SerialNumber;
            token.RemoveCertSerial(serial);
            Assert.Empty(InStore(X509FindType.FindBySerialNumber, serial));

            // The second import adds the certificate back so that removal by certificate object
            // can be tested separately.
            token.ImportCert("1001", "1234", "1");
            X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(token.Certx509));
            ClassToken.RemoveCertificateFromStore(cert, StoreName.My, StoreLocation.CurrentUser);
            Assert.Empty(InStore(X509FindType.FindBySubjectDistinguishedName, cert.Subject));
        }
    }
}
