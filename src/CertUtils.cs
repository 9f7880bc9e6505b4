/*
 * Lists signing-capable certificates from the current user's personal store and signs or checks
 * XML with them. GetList builds CertInfo entries whose Serial is the value later passed to SignXML
 * and VerifyXML. Both of those look up the certificate through selectCert and report failures by
 * appending an error element through GenXmlError. SignXML embeds an enveloped signature together
 * with the certificate, and VerifyXML's first check relies on that certificate. PINs can be kept
 * per serial in the shared CACHE_PIN dictionary, so a later SignXML call may omit the pin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Security.Cryptography.Xml;
using System.Security;

#nullable enable
namespace SignerPlugin
{
    public static class CertUtils
    {
        /// <summary>
        /// Maps a certificate serial to the last PIN that produced a successful signature with
        /// caching requested; only SignXML fills and clears it.
        /// </summary>
        private static volatile Dictionary<string, string> CACHE_PIN = new Dictionary<string, string>();
        /// <summary>
        /// Returns one entry per certificate that is valid at the current time and has a private
        /// key; certificates that throw while being read are logged and left out, so the list may
        /// be empty but is not null.
        /// </summary>
        public static List<CertInfo> GetList()
        {
            List<CertInfo> list = new List<CertInfo>();

            // Create the store.
            X509Store store = new X509Store("MY", StoreLocation.CurrentUser); // 打开用户存储区

            // Open it for read-only access.
            store.Open(OpenFlags.OpenExistingOnly);
            X509Certificate2Collection x509Certificate2Collection = store.Certificates;
            // Only certificates valid now are offered; the false argument keeps certificates whose
            // chain does not validate.
            X509Certificate2Collection x509Certificate2CollectionFinds = x509Certificate2Collection.Find(X509FindType.FindByTimeValid, DateTime.Now, false);
            LogUtils.WriteLine("Number of certificates: {0}{1}", x509Certificate2CollectionFinds.Count, Environment.NewLine);
            foreach (X509Certificate2 x509Certificate2Item in x509Certificate2CollectionFinds)
            {
                try
                {
                    if (x509Certificate2Item.HasPrivateKey)//有私钥
                    {
                        // Falls back to the full subject string when no CN part is found.
                        string commonName = x509Certificate2Item.Subject;
                        try
                        {
                            // Splits the subject on every comma, then each part on '=' into a
                            // trimmed key and value; a part without '=' maps to itself. For
                            // example, CN=Test, O=Example gives key CN with value Test, so the
                            // display name starts with Test.
                            foreach (var kvs in x509Certificate2Item.Subject.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Split('=', StringSplitOptions.None).Length > 1 ? new KeyValuePair<string, string>(x.Split('=', StringSplitOptions.None)[0].Trim(), x.Split('=', StringSplitOptions.None)[1].Trim()) : new KeyValuePair<string, string>(x, x)).ToList())
                            {
                                if (kvs.Key == "CN")
                                {
                                    commonName = kvs.Value;
                                    break;
                                }
                            }
                        }
                        catch (Exception ce)
                        {
                            LogUtils.WriteLine("commonName exception ====>commonName=[{0}] Exception: {1}", commonName, ce);
                        }
                        // The display name is the CN, the last five serial characters and the
                        // expiry date. A ten-character serial 0A1B2C3D4E shows as ..C3D4E, while a
                        // serial of five or fewer characters is shown whole.
                        list.Add(new CertInfo { Serial = x509Certificate2Item.SerialNumber, Name = string.Format("{0}==[..{1}]==>Expire:{2}", commonName, x509Certificate2Item.SerialNumber.Length > 5 ? x509Certificate2Item.SerialNumber.Substring(x509Certificate2Item.SerialNumber.Length - 5) : x509Certificate2Item.SerialNumber, x509Certificate2Item.GetExpirationDateString()) });
                    }
                    // Releases the resources held by this certificate object once its data has
                    // been copied into the list.
                    x509Certificate2Item.Reset();
                }
                catch (CryptographicException ce)
                {
                    LogUtils.WriteLine("Information could not be written out for this certificate. ====> {0}", ce);
                }
                catch (Exception e)
                {
                    LogUtils.WriteLine("Other exception ====>{0}", e);
                }
            }
            store.Close();
            return list;
        }

        /// <summary>
        /// Returns the first certificate with the given serial, with a key chosen by pin. An empty
        /// pin gives no key, which is enough for verification. The value * gives the certificate's
        /// own RSA private key, and any other value opens the key's CSP container with that pin as
        /// its password. If no match succeeds, both values are null and certError holds the last
        /// exception message, or SERIAL_NOT_FOUND.
        /// </summary>
        private static (RSA? rsa, X509Certificate2? certificate) selectCert(string serial, string pin, out string certError)
        {
            certError = string.Empty;
            // Create the store.
            X509Store store = new X509Store("MY", StoreLocation.CurrentUser); // 打开用户存储区

            // Open it for read-only access.
            store.Open(OpenFlags.OpenExistingOnly);
            X509Certificate2Collection x509Certificate2Collection = store.Certificates;
            X509Certificate2Collection x509Certificate2CollectionFinds = x509Certificate2Collection.Find(X509FindType.FindByTimeValid, DateTime.Now, false);
            // Searches every certificate in the store by serial; each match is tried in turn, and
            // the first that gets through without an exception ends the search.
            foreach (X509Certificate2 x509Certificate2Item in x509Certificate2Collection.Find(X509FindType.FindBySerialNumber, serial, false))
            {
                try
                {
                    if (!string.IsNullOrEmpty(pin))
                    {
                        if ("*" == pin)
                        {
                            //完整版
                            return (x509Certificate2Item.GetRSAPrivateKey(), x509Certificate2Item);
                        }
                        RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(1024);
                        CspParameters cspParams = new CspParameters();
                        // NoPrompt stops the provider from showing an interactive PIN dialog, so
                        // the password has to come from KeyPassword.
                        cspParams.Flags = CspProviderFlags.NoPrompt;
                        // The cast works only for a key held by a legacy CSP; any failure is
                        // logged and rethrown.
                        try
                        {
                            //使用csp服务的密钥组的信息获取参数组
                            rsa = (RSACryptoServiceProvider)x509Certificate2Item.GetRSAPrivateKey()!;
                            //标识密钥容器(Csp的私钥组容器名)
                            cspParams.KeyContainerName = rsa.CspKeyContainerInfo.KeyContainerName;
                            //标识密钥的加密Csp
                            cspParams.ProviderName = rsa.CspKeyContainerInfo.ProviderName;
                            //标识密钥的Csp加密类型
                            cspParams.ProviderType = rsa.CspKeyContainerInfo.ProviderType;
                        }
                        catch (Exception targetE)
                        {
                            LogUtils.WriteLine("selectCert.:(RSACryptoServiceProvider)x509.PrivateKey====>{0}==>{1}", serial, targetE);
                            // Rethrowing lets the per-certificate catch below record the message
                            // in certError and move on to the next matching certificate.
                            throw;
                        }
                        //设置私钥密码
                        SecureString ss = new SecureString();
                        for (int i = 0; i < pin.Length; i++)
                        {
                            ss.AppendChar(pin[i]);
                        }
                        // The pin is handed to the CSP as the container password, so opening the
                        // key needs no user interaction.
                        cspParams.KeyPassword = ss;
                        //根据私钥参数创建RSACryptoServiceProvider对象
                        RSACryptoServiceProvider rsaPrivate = new RSACryptoServiceProvider(cspParams);
                        // Keeps the key in its container when this object is disposed, instead of
                        // deleting it from the container.
                        rsaPrivate.PersistKeyInCsp = true;
                        return (rsaPrivate, x509Certificate2Item);
                    }
                    // With an empty pin the certificate comes back alone; VerifyXML uses this to
                    // get the public key, while SignXML reports it as
                    // SIGNABLE_CERT_NOT_FOUND_OR_PIN_ERROR.
                    return (null, x509Certificate2Item);
                }
                catch (CryptographicException ce)
                {
                    LogUtils.WriteLine("selectCert.:Information could not be written out for this certificate. ====> {0} ==> {1}", serial, ce);
                    // Only the latest failure message is kept, and it is what the callers put in
                    // the SignError element.
                    certError = ce.Message;
                }
                catch (Exception e)
                {
                    LogUtils.WriteLine("selectCert.:Other exception ====>{0} ==> {1}", serial, e);
                    certError = e.Message;
                }
            }
            // Every caught exception sets certError, so an empty value here means no certificate
            // carried the serial.
            if (string.IsNullOrEmpty(certError))
            {
                certError = "SERIAL_NOT_FOUND";
                LogUtils.WriteLine("selectCert.:SERIAL_NOT_FOUND:{0}", serial);

            }
            return (null, null);
        }

        /// <summary>
        /// Returns the input document with an enveloped signature appended to its root. On failure
        /// it returns the document, or a new fss root, with a SignError element naming the cause.
        /// With isPinCache set, an empty pin reuses the cached pin and a given pin is stored after
        /// success; with isPinCache false, a successful call removes the serial's cached pin.
        /// </summary>
        public static string SignXML(string xml, string serial, string pin, bool isPinCache)
        {
            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                try
                {
                    xmlDoc.LoadXml(xml);
                }
                catch (Exception lx)
                {
                    LogUtils.WriteLine("SignXML==>LoadXml Error.:{0}==>{1}", xml, lx);
                    return GenXmlError(xmlDoc, "INVALID_XML_FORMAT");
                }

                SignedXml signedXml = new SignedXml(xmlDoc);
                string loopPin = pin;
                // An empty pin with caching requested has to be filled from the cache; without a
                // cached entry, signing stops before the store is opened.
                if (isPinCache && string.IsNullOrEmpty(pin))
                {
                    if (CACHE_PIN.ContainsKey(serial))
                    {
                        loopPin = CACHE_PIN[serial];
                        LogUtils.WriteLine("Reload pin from cache for serial {0}", serial);
                    }
                    else
                    {
                        return GenXmlError(xmlDoc, "PIN_NOT_FOUND");
                    }
                }
                (RSA? rsa, X509Certificate2? certificate) = selectCert(serial, loopPin, out string selectCertError);
                if (certificate == null || rsa == null)
                {
                    // selectCert always fills its error when it finds no certificate, so an empty
                    // error here means the certificate was found but no key came back. For
                    // example, an empty pin with isPinCache false gives
                    // SIGNABLE_CERT_NOT_FOUND_OR_PIN_ERROR.
                    return GenXmlError(xmlDoc, string.IsNullOrEmpty(selectCertError) ? (rsa == null ? "SIGNABLE_CERT_NOT_FOUND_OR_PIN_ERROR" : "CERT_SERIAL_NOT_FOUND") : selectCertError);
                }
                //set signning key
                LogUtils.WriteLine("SignXML===================>Choosing PrivateKey");
                signedXml.SigningKey = rsa;

                //create reference
                Reference reference = new Reference();
                // An empty URI references the whole document, so the digest covers the entire
                // input.
                reference.Uri = "";

                //include certificate in KeyInfo
                KeyInfo keyInfo = new KeyInfo();

                KeyInfoX509Data keyData = new KeyInfoX509Data();
                // Embedding the certificate lets a verifier check the signature without a key of
                // its own; VerifyXML's first CheckSignature relies on this.
                keyData.AddCertificate(certificate);

                keyInfo.AddClause(keyData);
                signedXml.KeyInfo = keyInfo;

                //add transform
                XmlDsigEnvelopedSignatureTransform envelopedT = new XmlDsigEnvelopedSignatureTransform();
                // The enveloped transform leaves the Signature element out of the digest. It is
                // needed because that element is appended inside the signed document afterwards,
                // and without it the digest would not match on verification.
                reference.AddTransform(envelopedT);
                signedXml.AddReference(reference);

                LogUtils.WriteLine("SignXML===================>ComputeSignature");
                // Any exception raised while the key signs is caught below and reported as
                // UNKNOWN_ERROR.
                signedXml.ComputeSignature();
                LogUtils.WriteLine("SignXML===================>GetXml");
                XmlElement xmlDigitalSignature = signedXml.GetXml();
                // ImportNode copies the signature element into xmlDoc, because AppendChild accepts
                // only nodes owned by the same document; the signature becomes the last child of
                // the root.
                xmlDoc.DocumentElement.AppendChild(xmlDoc.ImportNode(xmlDigitalSignature, true));

                //deal pin cache
                if (isPinCache && !string.IsNullOrEmpty(pin))
                {
                    lock (CACHE_PIN)
                    {
                        if (CACHE_PIN.ContainsKey(serial))
                        {
                            CACHE_PIN[serial] = pin;
                        }
                        else
                        {
                            CACHE_PIN.Add(serial, pin);
                        }
                        LogUtils.WriteLine("Store pin for serial {0}", serial);
                    }
                }
                //del pin from cache
                if (!isPinCache && CACHE_PIN.ContainsKey(serial))
                {
                    lock (CACHE_PIN)
                    {
                        CACHE_PIN.Remove(serial);
                    }
                    LogUtils.WriteLine("Remove pin cache for serial {0}", serial);
                }
                return xmlDoc.OuterXml;
            }
            catch (Exception e)
            {
                LogUtils.WriteLine("SignXML==>Error.:{0} {1}==>{2}", xml, serial, e);
                return GenXmlError(xmlDoc, "UNKNOWN_ERROR");
            }
        }

        /// <summary>
        /// Appends a SignError element holding the code as the last child of the root and returns
        /// the whole document text. When the document has no root, one is created first, so code
        /// INVALID_XML_FORMAT gives
        /// &lt;fss&gt;&lt;SignError&gt;INVALID_XML_FORMAT&lt;/SignError&gt;&lt;/fss&gt;.
        /// </summary>
        private static string GenXmlError(XmlDocument xmlDoc, string errorCode)
        {
            if (xmlDoc.DocumentElement == null)
            {
                xmlDoc.LoadXml("<fss></fss>");
            }
            XmlElement xmlElement = xmlDoc.CreateElement("SignError");
            xmlElement.InnerText = errorCode;
            xmlDoc.DocumentElement.AppendChild(xmlElement);
            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Returns a status code and, for codes below zero, the document with a SignError element.
        /// 0 means valid, 2 means the signature does not match its embedded key, and 3 means valid
        /// but not made with the serial's store certificate. -2 means unparseable XML, -3 a serial
        /// not in the store, -4 no Signature element and -1 any other exception.
        /// </summary>
        public static (int, string) VerifyXML(string xml, string serial)
        {
            int result = -1;
            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                try
                {
                    xmlDoc.LoadXml(xml);
                }
                catch (Exception lx)
                {
                    LogUtils.WriteLine("VerifyXML==>LoadXml Error.:{0}==>{1}", xml, lx);
                    result = -2;
                    return (result, GenXmlError(xmlDoc, "INVALID_XML_FORMAT"));
                }

                SignedXml signedXml = new SignedXml(xmlDoc);

                // Only the first element whose qualified name is Signature is checked; any further
                // signatures are ignored.
                XmlNodeList xmlSigningNodeList = xmlDoc.GetElementsByTagName("Signature");
                if (xmlSigningNodeList.Count <= 0)
                {
                    LogUtils.WriteLine("VerifyXML==>Signature Error.:{0}==>{1}", xml, "SIGNATURE_NOT_FOUND");
                    result = -4;
                    return (result, GenXmlError(xmlDoc, "SIGNATURE_NOT_FOUND"));
                }
                signedXml.LoadXml((XmlElement)xmlSigningNodeList[0]);
                // Without an argument, CheckSignature uses the key found in the signature's
                // KeyInfo, such as the certificate SignXML embeds, so it proves only that the
                // document matches that key.
                result = signedXml.CheckSignature() ? 0 : 2;
                if (result == 0 && !string.IsNullOrEmpty(serial))
                {
                    (_, X509Certificate2? certificate) = selectCert(serial, string.Empty, out string selectCertError);
                    if (certificate == null)
                    {
                        LogUtils.WriteLine("VerifyXML==>selectCert Error.:{0}==>{1}", serial, "SERIAL_NOT_FOUND");
                        result = -3;
                        return (result, GenXmlError(xmlDoc, string.IsNullOrEmpty(selectCertError) ? "SERIAL_NOT_FOUND" : selectCertError));
                    }
                    // Checking against the store certificate's public key ties the signature to
                    // that serial; a document signed with any other key changes the result from 0
                    // to 3.
                    result = signedXml.CheckSignature(certificate.GetRSAPublicKey()) ? 0 : 3;
                    return (result, string.Empty);
                }
                else
                {
                    return (result, string.Empty);
                }


            }
            catch (Exception e)
            {
                LogUtils.WriteLine("VerifyXML==>Error.:{0} {1}==>{2}", xml, serial, e);
                result = -1;
                return (result, GenXmlError(xmlDoc, "UNKNOWN_ERROR"));
            }
        }
    }
}
