/*
 * Builds SOAP 1.1 requests carrying a WS-Security UsernameToken header for four PKI operations,
 * posts them over HTTP and maps the reply onto a new PKI object. Each public method passes its
 * arguments to Send as alternating name/value pairs, and Send performs the whole round trip. The
 * caller supplies the digest, nonce and timestamp already computed, in the form
 * soapAuthHelper.PasswordDigest produces. Transport and parse failures come back as Success false
 * with ErrorHttp true instead of as exceptions.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace CoreToken.Library
{
    public class PKI
    {
        public bool Success { get; set; }
        /// <summary>
        /// True for a Fault answer or for any exception caught in Send. False means the service
        /// answered with an ordinary response element.
        /// </summary>
        public bool ErrorHttp { get; set; }
        /// <summary>
        /// These hold the raw text of response elements and are null when the element is absent,
        /// such as on a failed GetCert.
        /// </summary>
        public string Certx509 { get; set; }
        public string AuthOTPGoogle { get; set; }
        public string AuthGoogle { get; set; }

        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        static readonly XNamespace Wsu = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
        static readonly XNamespace Ns = "urn:coretoken:pki";
        /// <summary>
        /// This prefix is shared by the two token-profile URIs that Send appends to.
        /// </summary>
        const string TokenProfile = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-";

        public PKI GetCert(string url, string digest, string userSoap, string nonce, string timestamp, string user, string pin, string typeDocument)
        {
            return Send(url, digest, userSoap, nonce, timestamp, "GetCert", "user", user, "pin", pin, "typeDocument", typeDocument);
        }

        public PKI changePIN(string url, string digest, string userSoap, string nonce, string timestamp, string pinActual, string pinNuevo, string tipoDoc, string documento)
        {
            return Send(url, digest, userSoap, nonce, timestamp, "changePIN", "pinActual", pinActual, "pinNuevo", pinNuevo, "tipoDoc", tipoDoc, "documento", documento);
        }

        /// <summary>
        /// typeDocument is an int here, and XElement writes it as decimal text, so 1 is sent as
        /// "1", just like the string form used by the other operations.
        /// </summary>
        public bool configAuthGoogle(string url, string digest, string userSoap, string nonce, string timestamp, string qr, int typeDocument, string user)
        {
            return Send(url, digest, userSoap, nonce, timestamp, "configAuthGoogle", "qr", qr, "typeDocument", typeDocument, "user", user).Success;
        }

        /// <summary>
        /// XElement writes the bool as "true" or "false".
        /// </summary>
        public bool registerAuth(string url, string digest, string userSoap, string nonce, string timestamp, bool authGoogle, string typeDocument, string user)
        {
            return Send(url, digest, userSoap, nonce, timestamp, "registerAuth", "authGoogle", authGoogle, "typeDocument", typeDocument, "user", user).Success;
        }

        // Envía un sobre SOAP 1.1 con UsernameToken y lee los campos de la respuesta
        private PKI Send(string url, string digest, string userSoap, string nonce, string timestamp, string operation, params object[] fields)
        {
            // A fresh object is returned, and the instance Send runs on is left unchanged, so
            // callers must use the return value.
            PKI pki = new PKI();
            XElement body = new XElement(Ns + operation);
            // Names and values must alternate. An odd count or a non-string name throws here,
            // before the try block, so the exception reaches the caller instead of becoming
            // ErrorHttp. Example: GetCert passes six items, which yield the user, pin and
            // typeDocument elements.
            for (int i = 0; i < fields.Length; i += 2)
            {
                body.Add(new XElement(Ns + (string)fields[i], fields[i + 1]));
            }
            // The Password element carries the digest, not the clear password. Created must be the
            // same timestamp used to compute the digest, or the digest no longer matches.
            XElement envelope = new XElement(Soap + "Envelope",
                new XElement(Soap + "Header",
                    new XElement(Wsse + "Security",
                        new XElement(Wsse + "UsernameToken",
                            new XElement(Wsse + "Username", userSoap),
                            new XElement(Wsse + "Password", new XAttribute("Type", TokenProfile + "username-token-profile-1.0#PasswordDigest"), digest),
                            new XElement(Wsse + "Nonce", new XAttribute("EncodingType", TokenProfile + "soap-message-security-1.0#Base64Binary"), nonce),
                            new XElement(Wsu + "Created", timestamp)))),
                new XElement(Soap + "Body", body));
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "text/xml; charset=utf-8";
                // The operation name is sent in quotes, e.g. "GetCert" with its quote marks.
                request.Headers.Add("SOAPAction", "\"" + operation + "\"");
                // The envelope is serialized without indentation so no whitespace text is added
                // around the elements.
                byte[] data = Encoding.UTF8.GetBytes(envelope.ToString(SaveOptions.DisableFormatting));
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
                using (WebResponse response = request.GetResponse())
                {
                    // Takes the first element inside Body, which is either the operation's
                    // response or a Fault. An empty Body makes First throw, and the call ends in
                    // the catch. A Fault sent with an HTTP error status makes GetResponse throw
                    // WebException, so it also ends in the catch.
                    XElement answer = XDocument.Load(response.GetResponseStream()).Root.Element(Soap + "Body").Elements().First();
                    pki.ErrorHttp = answer.Name == Soap + "Fault";
                    // Success requires the success text to be exactly "true". "True" or a missing
                    // element gives false.
                    pki.Success = !pki.ErrorHttp && (string)answer.Element(Ns + "success") == "true";
                    pki.Certx509 = (string)answer.Element(Ns + "certx509");
                    pki.AuthOTPGoogle = (string)answer.Element(Ns + "authOTPGoogle");
                    pki.AuthGoogle = (string)answer.Element(Ns + "authGoogle");
                }
            }
            catch (Exception e)
            {
                // Any exception, whether network, HTTP status or malformed XML, is printed and
                // reported only through the two flags.
                Console.WriteLine("Error al consumir el servicio PKI: " + e.Message);
                pki.Success = false;
                pki.ErrorHttp = true;
            }
            return pki;
        }
    }
}
