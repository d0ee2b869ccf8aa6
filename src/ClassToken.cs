/*
 * Fetches a user's X.509 certificate from a remote PKI web service and installs it in the current
 * user's personal store, bound to a named cryptographic provider. It then writes the session
 * credentials into a named shared-memory block. Every service call builds a fresh nonce, UTC
 * timestamp and password digest from credentials the constructor loads once, then hands them to
 * inherited service methods. ImportCert is the main path: fetch, check the two-factor flag and
 * expiry, set the key-provider property through crypt32, replace certificates with the same
 * subject, and extract the public key. Last, it writes a length-prefixed record to shared memory,
 * which stays mapped through the mmf field.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Security;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1;

namespace CoreToken
{
    public class ClassToken : CoreToken.Library.PKI
    {
        /// <summary>
        /// Results are reported through these properties on the ClassToken that ImportCert returns,
        /// not on the instance it was called on; only Certx509 is set on the calling instance.
        /// </summary>
        public bool Success { get; set; }
        public bool ErrorHttp { get; set; }
        public string ErrorMessage { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public DateTime? InitDate { get; set; }
        public string CN { get; set; }
        public string SerialNumber { get; set; }
        public string AuthOTPGoogle { get; set; }
        public string AuthGoogle { get; set; }
        public string Certx509 { get; set; }

        /// <summary>
        /// Filled by LoadConfiguration in the constructor and reused by every digest built in this
        /// class.
        /// </summary>
        private string password;
        private string userSoap;
        private string urlPKI;

        /// <summary>
        /// These proxy settings are never used for requests here; ImportCert only forwards them
        /// into the shared-memory record.
        /// </summary>
        private string urlProxy;
        private string userProxy;
        private string passProxy;
        private string statusProxy;

        soapAuthHelper authHelper = new soapAuthHelper();
        SecurityHelper securityHelper = new SecurityHelper();

        /// <summary>
        /// SharedMemory prefixes this with "Local\\", which puts the mapping in the session-local
        /// kernel object namespace.
        /// </summary>
        const string NameSharedMemory = "TokenVirtualPrilaRel";
        /// <summary>
        /// Kept in a field so the named mapping stays open after SharedMemory returns; the next
        /// SharedMemory call disposes it before recreating it.
        /// </summary>
        MemoryMappedFile mmf;


        public ClassToken()
        {
            LoadConfiguration();
        }

        /// <summary>
        /// The timestamp format copies 'T' and 'Z' literally, and UtcNow makes the trailing Z
        /// accurate. The nonce and digest are fresh for each call.
        /// </summary>
        public bool ConfigurationAuth(string qr, int typeDocument, string user)
        {
            string timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            string Nonce = authHelper.GenerateNonce();
            string digest = authHelper.PasswordDigest(Nonce, timestamp, password);
            return configAuthGoogle(urlPKI, digest, userSoap, Nonce, timestamp, qr, typeDocument, user);
        }

        public CoreToken.Library.PKI ChangeUserPIN(string pinActual, string pinNuevo, string tipoDoc, string documento)
        {
            string timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            string Nonce = authHelper.GenerateNonce();
            string digest = authHelper.PasswordDigest(Nonce, timestamp, password);
            return changePIN(urlPKI, digest, userSoap, Nonce, timestamp, pinActual, pinNuevo, tipoDoc, documento);
        }

        /// <summary>
        /// Reads the settings twice: the false call supplies the service URL and SOAP credentials,
        /// and the true call supplies the four proxy settings.
        /// </summary>
        private void LoadConfiguration()
        {
            SecurityHelper security = securityHelper.LoadConfiguration(false);
            urlPKI = security.UrlWs;
            userSoap = security.Username;
            password = security.Password;


            SecurityHelper securityProxy = securityHelper.LoadConfiguration(true);
            urlProxy = securityProxy.UrlProxy;
            userProxy = securityProxy.UserProxy;
            passProxy = securityProxy.PassProxy;
            statusProxy = securityProxy.StatusProxy;
        }

        public ClassToken ImportCert(string user, string pin, string typeDocument, bool authGoogle = false)
        {
            string timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            string Nonce = authHelper.GenerateNonce();
            string digest = authHelper.PasswordDigest(Nonce, timestamp, password);

            // This is a new instance, so its constructor runs LoadConfiguration again. All
            // outcomes below are recorded on it.
            ClassToken cls = new ClassToken();
            string PemString;

     
            IntPtr pProvInfo = IntPtr.Zero;

            // The same nonce, timestamp and digest are used for this call and, when authGoogle is
            // set, for registerAuth below.
            CoreToken.Library.PKI pki = GetCert(urlPKI, digest, userSoap, Nonce, timestamp, user, pin, typeDocument);

            if (pki.Success)
            {

                Certx509 = pki.Certx509;

                // Obtener el certificado X509
                X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(pki.Certx509));

                // Only the exact string "true" triggers this branch. It returns Success false with
                // the serial number, so the caller can call again with authGoogle set.
                if (pki.AuthOTPGoogle == "true" && !authGoogle)
                {
                    cls.AuthOTPGoogle = pki.AuthOTPGoogle;
                    cls.AuthGoogle = pki.AuthGoogle;
                    cls.SerialNumber = cert.SerialNumber;
                    cls.Success = false;
                    cls.ErrorMessage = "El certificado requiere autenticación de doble factor";
                }
                else
                {
                    if (authGoogle)
                    {
                        // The result of registerAuth is not checked; import continues whatever it
                        // returns.
                        registerAuth(urlPKI, digest, userSoap, Nonce, timestamp, true, typeDocument, user);
                    }
                    
                    // NotAfter is compared with local DateTime.Now. A certificate whose NotAfter
                    // has passed fails here and nothing is installed or written to shared memory.
                    DateTime expirationDate = cert.NotAfter;
                    if (DateTime.Now > expirationDate)
                    {
                        cls.Success = false;
                        cls.ErrorMessage = "El certificado está vencido. Expiró el " + expirationDate.ToString();
                    }
                    else
                    {
                        // Crear y configurar CRYPT_KEY_PROV_INFO en memoria no administrada                        
                        CRYPT_KEY_PROV_INFO provInfo = new CRYPT_KEY_PROV_INFO
                        {
                            pwszContainerName = cert.SerialNumber,
                            dwProvType = 1,
                            pwszProvName = "PrilaRel CSP",
                            dwFlags = 0,
                            cProvParam = 0,
                            rgProvParam = IntPtr.Zero,
                            dwKeySpec = 0x00000002
                        };

                        // Unmanaged copy of the provider info, where the container name is the
                        // certificate serial number. The freshly allocated block holds no old
                        // data, so StructureToPtr is called with fDeleteOld false.
                        pProvInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CRYPT_KEY_PROV_INFO)));

                        Marshal.StructureToPtr(provInfo, pProvInfo, false);

                        // Establecer la propiedad del certificado con la función CertSetCertificateContextProperty
                        bool propertySet = CertSetCertificateContextProperty(cert.Handle, 2 /* CERT_KEY_PROV_INFO_PROP_ID */, 0, pProvInfo);
                        // DestroyStructure must run before FreeHGlobal, because it reads the
                        // string pointers stored in the block to free the marshaled LPWStr copies.
                        // Both run before the result check, so the memory is released even when
                        // the exception below is thrown.
                        Marshal.DestroyStructure(pProvInfo, typeof(CRYPT_KEY_PROV_INFO));
                        Marshal.FreeHGlobal(pProvInfo);

                        if (!propertySet)
                        {
                            throw new Exception("No se pudo establecer la propiedad del certificado con el CSP.");
                        }

                        // Removes every certificate in My whose subject matches, including expired
                        // ones, before the add below. Errors there are only logged.
                        RemoveCertificateFromStore(cert, StoreName.My, StoreLocation.CurrentUser);

                        // Añadir el certificado al almacén 'My'
                        using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                        {
                            // The certificate added here carries the key-provider property set
                            // above.
                            store.Open(OpenFlags.ReadWrite);
                            store.Add(cert);
                            string cn = cert.GetNameInfo(X509NameType.SimpleName, false);

                            // Obtener la clave pública a partir del certificado
                            byte[] certData = Convert.FromBase64String(pki.Certx509);
                            // The same base64 data is parsed again with BouncyCastle to get the
                            // public key as a key parameter that PemWriter can serialize.
                            X509CertificateParser parser = new X509CertificateParser();
                            Org.BouncyCastle.X509.X509Certificate certificate = parser.ReadCertificate(certData);
                            AsymmetricKeyParameter publicKey = certificate.GetPublicKey();

                            // Convertir a PEM
                            StringWriter stringWriter = new StringWriter();
                            PemWriter pemWriter = new PemWriter(stringWriter);
                            pemWriter.WriteObject(publicKey);
                            pemWriter.Writer.Flush();
                            // Leaves only the base64 body of the PEM public key, which is what
                            // goes into shared memory.
                            PemString = RemovePemHeaders(stringWriter.ToString());

                            // Obtener información del certificado
                            DateTime notBefore = cert.NotBefore;
                            DateTime notAfter = cert.NotAfter;


                            cls.Success = true;
                            cls.ExpiryDate = notAfter;
                            cls.InitDate = notBefore;
                            cls.CN = cn;
                            cls.SerialNumber = cert.SerialNumber;
                        }

                       // Runs only on the success path, after the store is closed. The PIN,
                       // digest, nonce and timestamp are the same values used for GetCert above.
                       SharedMemory(urlPKI, user, pin, typeDocument, cert.SerialNumber, userSoap, digest, Nonce, timestamp, PemString, statusProxy, urlProxy, userProxy, passProxy);

                    }
                }
                return cls;
            }
            else
            {                
                // Any GetCert failure is reported with this one message; ErrorHttp is copied
                // through so callers can tell HTTP failures apart.
                cls.Success = false;
                cls.ErrorMessage = "Usuario o PIN incorrectos.";
                cls.ErrorHttp = pki.ErrorHttp;
                return cls;
            }
        }

        /// <summary>
        /// Splits on any line-ending style, drops the BEGIN and END lines, and rejoins the rest
        /// with Environment.NewLine. For example, "-----BEGIN PUBLIC KEY-----\nAAA\nBBB\n-----END
        /// PUBLIC KEY-----\n" becomes "AAA", newline, "BBB". The empty last piece adds a trailing
        /// newline that TrimEnd removes.
        /// </summary>
        private static string RemovePemHeaders(string pem)
        {
            var sb = new StringBuilder();
            var lines = pem.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            foreach (var line in lines)
            {
                if (!line.StartsWith("-----BEGIN PUBLIC KEY-----") && !line.StartsWith("-----END PUBLIC KEY-----"))
                {
                    sb.AppendLine(line);
                }
            }
            return sb.ToString().TrimEnd();
        }


        /// <summary>
        /// Matches by subject distinguished name with validOnly false, so every certificate sharing
        /// the subject is removed whatever its validity. Exceptions are written to the console and
        /// not rethrown.
        /// </summary>
        public static void RemoveCertificateFromStore(X509Certificate2 x509Certificate, StoreName storeName, StoreLocation storeLocation)
        {
            try
            {
                using (X509Store store = new X509Store(storeName, storeLocation))
                {
                    store.Open(OpenFlags.ReadWrite);

                    foreach (X509Certificate2 cert in store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, x509Certificate.Subject, false))
                    {
                        store.Remove(cert);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error al eliminar el certificado: " + e.Message);
            }
        }

        /// <summary>
        /// Unlike RemoveCertificateFromStore, this has no try/catch, so store errors reach the
        /// caller.
        /// </summary>
        public void RemoveCertSerial(string SerialNumber)
        {
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);

                foreach (X509Certificate2 cert in store.Certificates.Find(X509FindType.FindBySerialNumber, SerialNumber, false))
                {
                    store.Remove(cert);
                }
            }                        
        }


        /// <summary>
        /// The layout a reader must follow is fourteen records in this order, each a 4-byte length
        /// followed by its UTF-8 bytes. Note that typeDocument is written before pin, which is not
        /// the parameter order.
        /// </summary>
        public void SharedMemory(string urlPKI, string user, string pin, string typeDocument, string serial, string userSoap, string passwordDigest, string nonceBase64, string timestamp, string pemString, string statusProxy, string urlProxy, string userProxy, string passProxy)
        {
            try
            {
                // CreateOrOpen opens the existing mapping if another process still holds one with
                // this name. Otherwise it creates a new 1024-byte mapping.
                mmf?.Dispose();
                mmf = MemoryMappedFile.CreateOrOpen("Local\\" + NameSharedMemory, 1024);

                using (var accessor = mmf.CreateViewAccessor())
                {
                    // posicion is threaded by reference through every WriteMemory call, so each
                    // record starts where the previous one ended.
                    int posicion = 0;
                    Console.WriteLine("Estado proxy al escribir en memoria " + statusProxy);
                    WriteMemory(accessor, ref posicion, urlPKI);
                    WriteMemory(accessor, ref posicion, user);
                    WriteMemory(accessor, ref posicion, typeDocument);
                    WriteMemory(accessor, ref posicion, pin);
                    WriteMemory(accessor, ref posicion, serial);
                    WriteMemory(accessor, ref posicion, userSoap);
                    WriteMemory(accessor, ref posicion, passwordDigest);
                    WriteMemory(accessor, ref posicion, nonceBase64);
                    WriteMemory(accessor, ref posicion, timestamp);
                    WriteMemory(accessor, ref posicion, pemString);
                    WriteMemory(accessor, ref posicion, statusProxy);
                    WriteMemory(accessor, ref posicion, urlProxy);
                    WriteMemory(accessor, ref posicion, userProxy);
                    WriteMemory(accessor, ref posicion, passProxy);
                }
            }
            catch (Exception e)
            {
                // Failures to create the mapping or view are logged only; ImportCert still reports
                // success.
                Console.WriteLine("Error al crear memoria: " + e.Message);
            }

        }

        /// <summary>
        /// Writes an int length prefix and then the bytes. For "abc" at posicion 0, it writes 3 at
        /// offsets 0 to 3 and the bytes at 4 to 6, leaving posicion at 7. A null string throws
        /// inside GetBytes and is caught, so nothing is written and posicion is unchanged.
        /// </summary>
        public static void WriteMemory(MemoryMappedViewAccessor accessor, ref int posicion, string dato)
        {
            try
            {
                byte[] datoBytes = Encoding.UTF8.GetBytes(dato);
                // If the length fits but the bytes overrun the view, posicion has already moved by
                // four when the array write throws. The catch then only logs the error.
                accessor.Write(posicion, datoBytes.Length);
                posicion += sizeof(int);
                accessor.WriteArray(posicion, datoBytes, 0, datoBytes.Length);
                posicion += datoBytes.Length;
            }
            catch (Exception e)
            {
                Console.WriteLine("Error al crear asignar valor a memoria: " + e.Message);
            }
        }



        /// <summary>
        /// Native crypt32 entry point used by ImportCert to attach the CRYPT_KEY_PROV_INFO block to
        /// the certificate context behind cert.Handle.
        /// </summary>
        [DllImport("crypt32.DLL", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool CertSetCertificateContextProperty(IntPtr pCertContext, int dwPropId, int dwFlags, IntPtr pvData);

        /// <summary>
        /// The fields are marshaled in declaration order, not in the order of the object
        /// initializer in ImportCert, so this order must match the native layout.
        /// </summary>
        internal struct CRYPT_KEY_PROV_INFO
        {
            [MarshalAs(UnmanagedType.LPWStr)] internal string pwszContainerName;
            [MarshalAs(UnmanagedType.LPWStr)] internal string pwszProvName;
            internal uint dwProvType;
            internal uint dwFlags;
            internal uint cProvParam;
            internal IntPtr rgProvParam;
            internal uint dwKeySpec;

        }
    }
}
