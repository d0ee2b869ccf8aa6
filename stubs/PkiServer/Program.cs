// Stand-in for the PKI web service (not the real one): a small SOAP 1.1 service on HttpListener that checks the
// WS-Security UsernameToken digest, issues each user of users.json a certificate at start and answers GetCert,
// changePIN, configAuthGoogle and registerAuth from that data, kept in memory while it runs.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace PkiServer
{
    public class Program
    {
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        static readonly XNamespace Wsu = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
        static readonly XNamespace Ns = "urn:coretoken:pki";

        readonly JObject data = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "users.json")));

        public static void Main(string[] args)
        {
            Start(args[0]);
            Console.WriteLine("Servicio PKI de prueba escuchando en " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        // Emite los certificados y atiende las peticiones en un hilo propio hasta que se detenga el listener
        public static HttpListener Start(string prefix)
        {
            Program service = new Program();
            SecureRandom random = new SecureRandom();
            foreach (JObject user in service.data["users"])
            {
                user["certx509"] = Issue((string)user["name"], (bool)user["expired"], random);
            }
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        service.Handle(listener.GetContext());
                    }
                    catch (HttpListenerException)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        static string Issue(string name, bool expired, SecureRandom random)
        {
            RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(random, 2048));
            AsymmetricCipherKeyPair keys = generator.GenerateKeyPair();
            X509Name subject = new X509Name("CN=" + name);
            DateTime from = expired ? DateTime.UtcNow.AddYears(-1).AddDays(-1) : DateTime.UtcNow;
            X509V3CertificateGenerator certificate = new X509V3CertificateGenerator();
            certificate.SetSerialNumber(new BigInteger(64, random));
            certificate.SetIssuerDN(subject);
            certificate.SetSubjectDN(subject);
            certificate.SetNotBefore(from);
            certificate.SetNotAfter(from.AddYears(1));
            certificate.SetPublicKey(keys.Public);
            return Convert.ToBase64String(certificate.Generate(new Asn1SignatureFactory("SHA256WithRSA", keys.Private, random)).GetEncoded());
        }

        void Handle(HttpListenerContext context)
        {
            XElement answer;
            try
            {
                XElement envelope = XDocument.Load(context.Request.InputStream).Root;
                XElement call = envelope.Element(Soap + "Body").Elements().First();
                Func<string, string> arg = name => (string)call.Element(Ns + name);
                if (!Authentic(envelope.Descendants(Wsse + "UsernameToken").Single()))
                {
                    throw new UnauthorizedAccessException("UsernameToken no válido");
                }
                answer = new XElement(Ns + (call.Name.LocalName + "Response"));
                switch (call.Name.LocalName)
                {
                    case "GetCert":
                        JObject user = Find(arg("typeDocument"), arg("user"));
                        bool found = user != null && (string)user["pin"] == arg("pin");
                        answer.Add(new XElement(Ns + "success", found));
                        if (found)
                        {
                            answer.Add(new XElement(Ns + "certx509", (string)user["certx509"]),
                                new XElement(Ns + "authOTPGoogle", (bool)user["twoFactor"]),
                                new XElement(Ns + "authGoogle", (string)user["authGoogle"] ?? ""));
                        }
                        break;
                    case "changePIN":
                        user = Find(arg("tipoDoc"), arg("documento"));
                        found = user != null && (string)user["pin"] == arg("pinActual");
                        if (found)
                        {
                            user["pin"] = arg("pinNuevo");
                        }
                        answer.Add(new XElement(Ns + "success", found));
                        break;
                    case "configAuthGoogle":
                        user = Find(arg("typeDocument"), arg("user"));
                        if (user != null)
                        {
                            user["authGoogle"] = arg("qr");
                        }
                        answer.Add(new XElement(Ns + "success", user != null));
                        break;
                    case "registerAuth":
                        user = Find(arg("typeDocument"), arg("user"));
                        if (user != null)
                        {
                            user["registeredAuth"] = arg("authGoogle");
                            Console.WriteLine("registerAuth " + arg("user") + ": " + arg("authGoogle"));
                        }
                        answer.Add(new XElement(Ns + "success", user != null));
                        break;
                    default:
                        throw new NotSupportedException("Operación desconocida: " + call.Name.LocalName);
                }
                context.Response.StatusCode = 200;
            }
            catch (Exception e)
            {
                answer = new XElement(Soap + "Fault", new XElement("faultcode", "soap:Client"), new XElement("faultstring", e.Message));
                context.Response.StatusCode = 500;
            }
            byte[] body = Encoding.UTF8.GetBytes(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap), new XElement(Soap + "Body", answer)).ToString());
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        // Password = Base64(SHA-1(nonce + Created + contraseña)) de la cuenta SOAP
        bool Authentic(XElement token)
        {
            byte[] digested = Convert.FromBase64String((string)token.Element(Wsse + "Nonce"))
                .Concat(Encoding.UTF8.GetBytes((string)token.Element(Wsu + "Created") + (string)data["soapPassword"])).ToArray();
            using (SHA1 sha1 = SHA1.Create())
            {
                return (string)token.Element(Wsse + "Username") == (string)data["soapUser"]
                    && (string)token.Element(Wsse + "Password") == Convert.ToBase64String(sha1.ComputeHash(digested));
            }
        }

        JObject Find(string typeDocument, string document)
        {
            return data["users"].Cast<JObject>().FirstOrDefault(u => (string)u["typeDocument"] == typeDocument && (string)u["document"] == document);
        }
    }
}
