/*
 * Signs the files found in the program's input folder with a certificate picked from the Windows
 * stores, and can also write the usable certificates out as an XML list. XML files get an
 * enveloped XAdES signature through SecureBlackbox. Files that fail to load as XML are signed as
 * PKCS#7 through SecureBlackbox, or through SignedCms if that fails. If saving the XAdES signature
 * fails, the file is signed again through SignedCms or FirmaXadesNet. PDF files get a visible
 * PAdES signature. Both signers look up the certificate by the serial string that getCertificates
 * produced, and the .NET fallbacks search the same four stores through X509Store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Data.SqlClient;
using telviRio;
using System.Security.Cryptography;
using Microsoft.Win32;
using ConsoleApplication1;

namespace telviRio
{
    class NSigner
    {
        /// <summary>
        /// System store names, searched in this order by both the listing and the lookup, so a
        /// certificate present in several stores is taken from the first one that holds it.
        /// </summary>
        private string[] Storages = new string[] { "MY", "AddressBook", "TrustedPeople", "TrustedPublisher" };
        public NSigner()
        {
            // The SecureBlackbox license key is set in the constructor, so it is in place before
            // any signing or store method of this instance runs.
            SBUtils.__Global.SetLicenseKey("YOUR_SECUREBLACKBOX_LICENSE_KEY");
        }

        /// <summary>
        /// Copies only characters that XmlConvert accepts, then escapes markup characters such as
        /// quotes, ampersands and angle brackets, so the text can be placed inside a double-quoted
        /// attribute value.
        /// </summary>
        private static string RemoveInvalidXmlChars(string text)
        {
            string msg = "";
            for (int i = 0; i < text.Length; i++)
            {
                if (XmlConvert.IsXmlChar(text[i]))
                {
                    msg += text[i];
                }
            }

            return System.Security.SecurityElement.Escape(msg);
        }

        /// <summary>
        /// Collects certificates that have a private key and are valid right now, keyed by their
        /// serial string. Duplicates across stores are skipped after the first. With getList the
        /// dictionary is returned; otherwise the XML items are written to path and null is
        /// returned.
        /// </summary>
        public Dictionary<string, string> getCertificates(string serialNumber, string path, bool getList = false)
        {
            string content = "";
            Dictionary<string, string> list = new Dictionary<string, string>();
            // The empty key and value form a first "no choice" entry in the returned dictionary.
            list.Add("", "");

            // The list wrapper and its placeholder item are added only when serialNumber is null;
            // otherwise only bare item elements are written.
            if (serialNumber == null) content += "<list><item nazwa=\"Wybierz podpis elektroniczny\" dane=\"\"/>";

            foreach (string storageName in Storages)
            {
                SBWinCertStorage.TElWinCertStorage storage = new SBWinCertStorage.TElWinCertStorage();
                storage.SystemStores.Text = storageName;
                for (int i = 0; i < storage.Count; i++)
                {
                    SBX509.TElX509Certificate cert = storage.get_Certificates(i);
                    // Both validity bounds are strict, so a certificate is skipped at the exact
                    // instant it becomes valid or expires.
                    if (cert.PrivateKeyExists && cert.ValidFrom < DateTime.Now && cert.ValidTo > DateTime.Now)
                    {
                        try
                        {
                            // The serial string is the identity used everywhere else;
                            // getCertificateFromStore later matches on this same conversion.
                            if (list.Keys.Contains(SBUtils.__Global.BinaryToString(cert.SerialNumber))) continue;

                            list.Add(SBUtils.__Global.BinaryToString(cert.SerialNumber), cert.SubjectName.CommonName + " (do " + cert.ValidTo.ToShortDateString() + ")");

                            // The dane attribute is built from only the country, locality and
                            // common name parts that are present. For example, C=PL and CN=Example
                            // give "C=PL, CN=Example".
                            string dane = "";
                            if (cert.SubjectName.Country != "") dane += "C=" + cert.SubjectName.Country + ", ";
                            if (cert.SubjectName.Locality != "") dane += "L=" + cert.SubjectName.Locality + ", ";
                            if (cert.SubjectName.CommonName != "") dane += "CN=" + cert.SubjectName.CommonName;

                            content += "<item ";
                            content += "id=\"" + SBUtils.__Global.BinaryToString(cert.SerialNumber) + "\" ";
                            content += "issuer=\"" + RemoveInvalidXmlChars(cert.IssuerName.CommonName) + "\" ";
                            content += "nazwa=\"" + RemoveInvalidXmlChars(cert.SubjectName.CommonName) + " (do " + cert.ValidTo.ToShortDateString() + ")\" ";
                            content += "dane=\"" + RemoveInvalidXmlChars(dane) + "\"/>";
                        }
                        catch (Exception ex)
                        {
                            // A certificate whose properties throw is logged and left out, and the
                            // loop goes on with the next one.
                            Log.LogMsg(ex.Message);
                        }
                    }
                }
            }

            if (serialNumber == null) content += "</list>";

            if (getList) return list;

            StreamWriter w = new StreamWriter(path);
            w.WriteLine(content);
            w.Flush();
            w.Close();

            return null;
        }


        /// <summary>
        /// Signs every file in the input folder with one certificate. The hash mode string picks
        /// the digest values and decides which fallback signer is used.
        /// </summary>
        public void signXml(string hash, string certID)
        {
            string[] files = getFilesFromTempPath(Program.InFileDirPath);
            if (files == null) return;
            // With no certificate ID the user chooses one in a modal form. An empty choice ends
            // the program with code 100.
            if (certID == "")
            {
                ChooseCert chc = new ChooseCert();
                Application.Run(chc);
                certID = chc.certID;
                if (certID == "") { Program.Exit(100, "Operacja podpisywania została przerwana przez użytkownika", Program.RequestId, Program.ConnectionId); return; }
            }


            SBX509.TElX509Certificate cert = getCertificateFromStore(certID);

            SBCustomCertStorage.TElMemoryCertStorage certificates = new SBCustomCertStorage.TElMemoryCertStorage();
            certificates.Add(cert, false);

            // Each file is tried in turn: load as XML, otherwise PKCS#7 through SecureBlackbox,
            // otherwise SignedCms.
            for (int i = 0; i < files.Length; i++)
            {
                SBXMLCore.TElXMLDOMDocument xmlDocument = new SBXMLCore.TElXMLDOMDocument();
                try
                {
                    // A load failure is taken to mean the file is not XML, and it goes down the
                    // PKCS#7 path instead.
                    xmlDocument.LoadFromFile(files[i],"UTF8", true);
                }
                catch
                {
                    FileStream inFile = null, outFile = null;
                    try
                    {
                        SBMessages.TElMessageSigner s = new SBMessages.TElMessageSigner();
                        s.CertStorage = certificates;
                        s.SigningOptions |= 0x0010;
                        s.SigningTime = DateTime.UtcNow;
                        s.HashAlgorithm = 28932;
                        s.MacAlgorithm = 29443;
                        s.DigestEncryptionAlgorithm = SBConstants.__Global.SB_CERT_OID_SHA256_RSAENCRYPTION;
                        s.IncludeCertificates = true;
                        s.IncludeChain = true;

                        inFile = File.OpenRead(files[i]);
                        // A single authenticated attribute is set. Its value is the same data OID
                        // that SignXmlFile puts in its ContentInfo.
                        s.AuthenticatedAttributes.Count = 1;
                        s.AuthenticatedAttributes.set_Attributes(0, SBStrUtils.__Global.StrToOID("1.2.840.113549.1.9.3"));
                        s.AuthenticatedAttributes.get_Values(0).Add(SBASN1Tree.__Global.FormatAttributeValue(6, SBStrUtils.__Global.StrToOID("1.2.840.113549.1.7.1")));
                        // The signature is written to a temporary file first, and the original is
                        // replaced only after Sign finishes with non-empty output.
                        string tmpFile = Path.GetTempFileName();
                        outFile = File.Open(tmpFile, FileMode.Truncate);
                        s.Sign(inFile, outFile, false, 0);
                        inFile.Close();
                        // Empty output is turned into an exception, so the outer catch falls back
                        // to SignXmlFile.
                        if (outFile.Length == 0) throw new Exception();
                        outFile.Close();
                        File.Delete(files[i]);
                        File.Move(tmpFile, files[i]);
                        continue;
                    }
                    catch
                    {
                        if (inFile != null) inFile.Close();
                        if (outFile != null) outFile.Close();
                        MsgBox.Show("Podpisywanie za pomocą dodatkowego systemu podpisu. Naciśnij OK aby kontynuować", "Informacja", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
                        // isSha256(hash) == 3 holds for every hash mode except "pkcs" and "bes",
                        // and that result becomes the sha256 flag of the SignedCms signer.
                        SignXmlFile(files[i], certID, isSha256(hash) == 3);
                        continue;
                    }
                }

                SBXMLAdESIntf.TElXAdESSigner xadesSigner = null;
                SBXMLSec.TElXMLKeyInfoX509Data keyInfo = null;
                SBXMLCore.TElXMLNamespaceMap nsmgr = new SBXMLCore.TElXMLNamespaceMap();
                nsmgr.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
                // Existing ds:Signature elements are cloned and removed before signing, so the new
                // reference digests the document without them. They are appended again after Save.
                SBXMLCore.TElXMLNodeSet nl = xmlDocument.SelectNodes("//ds:Signature", nsmgr);
                List<SBXMLCore.TElXMLDOMNode> cache = new List<SBXMLCore.TElXMLDOMNode>();
                if (nl.Count > 0)
                {
                    for (int j = 0; j < nl.Count; j++)
                    {
                        SBXMLCore.TElXMLDOMNode tmp = nl.get_NodeDefault(j);
                        cache.Add(nl.get_NodeDefault(j).CloneNode(true));
                        tmp.ParentNode.RemoveChild(tmp);
                    }
                }
                SBXMLSec.TElXMLReferenceList refs = new SBXMLSec.TElXMLReferenceList();
                SBXMLSec.TElXMLReference reference = new SBXMLSec.TElXMLReference();
                // reference.URI is empty, so the whole document element is referenced. The XPath
                // transform also drops any Signature subtree from the digest input.
                reference.DigestMethod = isSha256Xades(hash);
                reference.URINode = xmlDocument.DocumentElement;
                reference.URI = "";
                reference.ID = "Ref_" + Guid.NewGuid().ToString();
                SBXMLTransform.TElXMLXPathTransform xpathTransform = new SBXMLTransform.TElXMLXPathTransform();
                xpathTransform.XPath = "not(ancestor-or-self::ds:Signature)";
                reference.TransformChain.Add(xpathTransform);
                refs.Add(reference);

                SBXMLSig.TElXMLSigner signer = new SBXMLSig.TElXMLSigner();
                signer.CanonicalizationMethod = 1;
                signer.SignatureMethodType = 0;
                signer.SignatureMethod = isSha256(hash);
                signer.References = refs;

                SBXMLCore.TElXMLDOMElement root = (SBXMLCore.TElXMLDOMElement)reference.URINode;

                keyInfo = new SBXMLSec.TElXMLKeyInfoX509Data(false);
                keyInfo.Certificate = cert;
                keyInfo.IncludeKeyValue = false;
                keyInfo.IncludeDataParams = 8;
                signer.KeyData = keyInfo; ;

                xadesSigner = new SBXMLAdESIntf.TElXAdESSigner();
                signer.XAdESProcessor = xadesSigner;
                // XAdES settings must be in place before Generate creates the qualifying
                // properties that the next lines fill in.
                xadesSigner.XAdESVersion = 3;
                xadesSigner.SigningCertificates = certificates;
                xadesSigner.SigningCertificatesDigestMethod = isSha256Xades(hash);
                xadesSigner.Generate();

                xadesSigner.QualifyingProperties.XAdESPrefix = "xades";
                xadesSigner.QualifyingProperties.SignedProperties.ID = "SignedProperties_" + Guid.NewGuid().ToString();
                xadesSigner.SignedPropertiesReferenceDigestMethod = isSha256Xades(hash);

                // No signature policy identifier is emitted.
                xadesSigner.QualifyingProperties.SignedProperties.SignedSignatureProperties.SignaturePolicyIdentifier.Clear();

                SBXMLAdES.TElXMLSignedSignatureProperties ssp = xadesSigner.QualifyingProperties.SignedProperties.SignedSignatureProperties;

                    DateTime now = DateTime.Now;
                    // The "s" format has no zone designator, so the value is converted to UTC
                    // first and "Z" is appended by hand, as in 2020-01-01T10:00:00Z.
                    now = now.ToUniversalTime();
                    ssp.SignedTime = now.ToString("s") + "Z";

                    SBXMLAdES.TElXMLDataObjectFormat df = new SBXMLAdES.TElXMLDataObjectFormat(xadesSigner.XAdESVersion);
                    df.MimeType = "text/xml";
                    // The data object format points at the document reference by its ID, which
                    // ties the "text/xml" MIME type to the signed document.
                    df.ObjectReference = "#" + reference.ID;
                    xadesSigner.QualifyingProperties.SignedProperties.SignedDataObjectProperties.DataObjectFormats.Add(df);

                    // Reference digests are computed before GenerateSignature, because the
                    // signature value covers SignedInfo and SignedInfo holds those digests.
                    signer.UpdateReferencesDigest();
                    signer.GenerateSignature();
                    signer.Signature.SignatureValue.ID = "SignatureValue_" + Guid.NewGuid().ToString();
                    signer.Signature.ID = "Signature-" + Guid.NewGuid().ToString();
                    signer.Signature.SignedInfo.ID = "SgnInfo_" + Guid.NewGuid().ToString();
                    signer.Signature.KeyInfo.ID = "Key_" + Guid.NewGuid().ToString();

                    SBXMLCore.TElXMLDOMNode node = root;
                    // The new Signature element is saved under the document element, not the
                    // document node.
                    if (node is SBXMLCore.TElXMLDOMDocument) node = ((SBXMLCore.TElXMLDOMDocument)node).DocumentElement;

                    try
                    {
                        signer.Save(ref node);
                    }
                    catch (Exception x)
                    {
                        string b = x.Message;

                        MessageBox.Show("Podpisywanie za pomocą dodatkowego systemu podpisu. Naciśnij OK aby kontynuować");
                        // When Save fails, the file on disk, which is still unchanged, is signed
                        // by a second library. "pkcs" modes go to SignedCms and all other modes go
                        // to FirmaXadesNet. Then continue skips writing this in-memory document.
                        if (hash == "pkcs" || hash == "pkcssha256")
                            SignXmlFile(files[i], certID, isSha256(hash) == 3);
                        else
                            signXmlBes(files[i], certID, isSha256(hash) == 3);
                        continue;
                    }

                    if (cache.Count > 0)
                    {
                        for (int j = 0; j < cache.Count; j++)
                        {
                            // Earlier signatures return as later siblings of the new one, under
                            // the same document element.
                            node.AppendChild(cache[j]);
                        }
                    }

                    // The signed document overwrites the source file.
                    saveXML(files[i], xmlDocument, hash);
                    signer.Dispose();
                    xadesSigner.Dispose();
                    keyInfo.Dispose();
            }
        }

        /// <summary>
        /// The match is case-insensitive, so ".PDF" also counts.
        /// </summary>
        private bool IsPdfFile(string path)
        {
            return string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Adds a visible signature to each PDF in the input folder. The same TElPDFDocument object
        /// is opened and closed for every file.
        /// </summary>
        public void signPdf(string certID, string hash)
        {


            SBPDF.TElPDFDocument doc = new SBPDF.TElPDFDocument();
            bool needsSaving = false;
            string[] files = getFilesFromTempPath(Program.InFileDirPath);
            if (certID == "")
            {
                ChooseCert chc = new ChooseCert();
                Application.Run(chc);
                certID = chc.certID;
                // Cancelling the certificate choice ends the program with code 100, before any
                // file is touched.
                if (certID == "") { Program.Exit(100, "Operacja podpisywania została przerwana przez użytkownika"); return; }
            }
            foreach (string s in files)
            {
                if (IsPdfFile(s))
                {
                    FileStream fs = new FileStream(s, FileMode.Open);
                    doc.Open(fs);
                    bool isEncrypted = doc.Encrypted;

                    int signatureCount = doc.SignatureCount;
                    int Wysokosc = 0;
                    // Each earlier signature moves the new widget 10 units further, so stamps
                    // stack instead of overlapping. For example, 2 existing signatures give
                    // OffsetY = 5 + 20 = 25.
                    if (signatureCount > 0) Wysokosc = 10 * signatureCount;

                    // AddSignature returns the index of the new slot, which is then read back to
                    // configure it.
                    int idx = doc.AddSignature();
                    SBPDF.TElPDFSignature sig = doc.get_Signatures(idx);
                    SBPAdES.TElPDFAdvancedPublicKeySecurityHandler h = new SBPAdES.TElPDFAdvancedPublicKeySecurityHandler();
                    sig.Handler = h;

                    sig.SigningTime = DateTime.Now.ToUniversalTime();
                    sig.Reason = "";
                    sig.Invisible = false;
                    SBCustomCertStorage.TElMemoryCertStorage certificates = new SBCustomCertStorage.TElMemoryCertStorage();
                    certificates.Clear();
                    SBX509.TElX509Certificate cert = getCertificateFromStore(certID);

                    certificates.Add(cert, true);
                    h.PAdESSignatureType = SBPAdES.TSBPAdESSignatureType.pastBasic;

                    SBPDF.TElPDFSignatureWidgetProps wp = sig.WidgetProps;
                    // The visible text uses the certificate CN and the local date at signing time.
                    string cn = "Dokument podpisany elektronicznie przez: " + cert.SubjectName.CommonName + " dnia: " + DateTime.Now.ToShortDateString();
                    // The default captions, the auto text and the auto layout are turned off, so
                    // the one custom line added below is the only text shown, repeated on all
                    // pages.
                    wp.HideDefaultText = true;
                    wp.AutoText = false;
                    wp.AutoPos = false;
                    wp.OffsetX = 30;

                    wp.OffsetY = (5 + Wysokosc);

                    wp.Width = 500;
                    wp.Height = 9;
                    wp.AutoSize = false;
                    wp.AutoText = false;
                    wp.AutoFontSize = false;
                    wp.Print = true;
                    wp.Locked = true;
                    wp.ShowOnAllPages = true;
                    wp.BackgroundStyle = SBPDF.TSBPDFWidgetBackgroundStyle.pbsNoBackground;
                    wp.ShowTimestamp = false;
                    wp.SignerInfo = "";
                    wp.SignerCaption = "";
                    wp.AlgorithmInfo = "";
                    wp.AlgorithmCaption = "";

                    wp.CustomText.Add(cn, 1, 2, 5);

                    h.CertStorage = certificates;
                    h.HashAlgorithm = isSha256Pdf(hash);
                    h.CustomName = "Adobe.PPKMS";
                    // Chain validation errors do not stop signing, so a certificate whose chain
                    // cannot be built is still used.
                    h.IgnoreChainValidationErrors = true;
                    needsSaving = true;
                    // Close(true) writes the signed document back to the file stream it was opened
                    // from.
                    doc.Close(needsSaving);
                    fs.Close();
                }
            }
        }

        /// <summary>
        /// Returns the first certificate in Storages order whose serial string equals certID, with
        /// no check of key or validity, or null when none matches.
        /// </summary>
        private SBX509.TElX509Certificate getCertificateFromStore(string certID)
        {
            foreach (string storageName in Storages)
            {
                SBWinCertStorage.TElWinCertStorage storage = new SBWinCertStorage.TElWinCertStorage();
                storage.SystemStores.Text = storageName;
                for (int i = 0; i < storage.Count; i++)
                {
                    SBX509.TElX509Certificate cert = storage.get_Certificates(i);
                    if (SBUtils.__Global.BinaryToString(cert.SerialNumber) == certID) return cert;
                }
            }
            return null;
        }

        /// <summary>
        /// Only "pkcs" and "bes" return 2. Every other string, including empty or unknown ones,
        /// returns 3.
        /// </summary>
        private short isSha256(string hash)
        {
            if (hash == "pkcs" || hash == "bes") return 2;
            return 3;
        }

        /// <summary>
        /// Same split as isSha256 but with the value pair used for reference and certificate
        /// digests: "pkcs" and "bes" return 1, all others 3.
        /// </summary>
        private short isSha256Xades(string hash)
        {
            if (hash == "pkcs" || hash == "bes") return 1;
            return 3;
        }

        /// <summary>
        /// Only "pdfsha1" gets the alternative value. Every other mode gets the same value that the
        /// PKCS#7 path sets as HashAlgorithm.
        /// </summary>
        private short isSha256Pdf(string hash)
        {
            if (hash == "pdfsha1") return 28929;
            return 28932;
        }

        private string[] getFilesFromTempPath(string dir)
        {
            // A single trailing quote is cut off. Such a quote can be left over when a quoted
            // folder argument ends in a backslash.
            if (dir.EndsWith("\"")) dir = dir.Substring(0, dir.Length - 1);
            // Every file in the folder is returned, not only XML or PDF files. The callers decide
            // what to do with each one.
            return Directory.GetFiles(dir);
        }

        private void saveXML(string path, SBXMLCore.TElXMLDOMDocument xmlDocument, string hash)
        {
            FileStream fsOut = null;
            // The file is written with the "UTF8" encoding name, the same one used when it was
            // loaded.
            xmlDocument.SaveToFile(path, 0, "UTF8");
            if (fsOut != null) fsOut.Close();
        }

        #region SHA256/2
        /// <summary>
        /// Replaces the file content with a CMS SignedData message that embeds the original bytes
        /// as PKCS 7 data.
        /// </summary>
        private void SignXmlFile(string FileName, string certID, bool sha256)
        {

            X509Certificate2 signingCert = GetCertificates(certID);
            byte[] contentBytes = File.ReadAllBytes(FileName);

            System.Security.Cryptography.Pkcs.ContentInfo contentInfo = new System.Security.Cryptography.Pkcs.ContentInfo(new System.Security.Cryptography.Oid("1.2.840.113549.1.7.1", "PKCS 7 Data"), contentBytes);

            System.Security.Cryptography.Pkcs.SignedCms signedCms = new System.Security.Cryptography.Pkcs.SignedCms(contentInfo);

            System.Security.Cryptography.Pkcs.CmsSigner cmsSigner = new System.Security.Cryptography.Pkcs.CmsSigner(System.Security.Cryptography.Pkcs.SubjectIdentifierType.IssuerAndSerialNumber, signingCert);
            // The whole certificate chain is embedded, not only the signing certificate.
            cmsSigner.IncludeOption = X509IncludeOption.WholeChain;
            cmsSigner.DigestAlgorithm = new System.Security.Cryptography.Oid(sha256 ? "SHA256" : "SHA1");

            cmsSigner.SignedAttributes.Add(new System.Security.Cryptography.Pkcs.Pkcs9SigningTime());


            // The false argument lets Windows show its UI, such as a PIN prompt for a smart card
            // key.
            signedCms.ComputeSignature(cmsSigner, false);

            byte[] signature = signedCms.Encode();

            System.IO.File.WriteAllBytes(FileName, signature);
        }
        #endregion

        #region SHA1
        /// <summary>
        /// Converts a hex string of any length into decimal digits by keeping the digits in a list,
        /// lowest first. For "FF": after the first F the list is [5,1] (15). The second F gives
        /// 5*16+15=95, which leaves 5 and carries 9, then 1*16+9=25, which leaves 5 and carries 2.
        /// The list becomes [5,5,2], read as "255".
        /// </summary>
        private static string HexToDecimal(string hex)
        {
            List<int> decarray = new List<int>() { 0 };
            int hexval;
            foreach (char hexdigit in hex)
            {
                hexval = Convert.ToInt32(hexdigit.ToString(), 16);
                for (int i = 0; i < decarray.Count; i++)
                {
                    int temp = decarray[i] * 16 + hexval;
                    decarray[i] = temp % 10;
                    // The carry out of each decimal digit is passed up to the next one.
                    hexval = temp / 10;
                }

                // Any carry left after the top digit becomes new high-order digits.
                while (hexval > 0)
                {
                    decarray.Add(hexval % 10);
                    hexval = hexval / 10;
                }
            }
            string decval = string.Empty;

            for (int i = decarray.Count - 1; i >= 0; i--)
            {
                decval = decval + decarray[i].ToString();
            }
            return decval;
        }

        /// <summary>
        /// Produces an enveloped XAdES signature with FirmaXadesNet, using the same XPath exclusion
        /// of ds:Signature as the main signer.
        /// </summary>
        private static void signXmlBes(string filePath, string certID, bool sha256)
        {
            var xades = new FirmaXadesNet.XadesService();

            var parameters = new FirmaXadesNet.Signature.Parameters.SignatureParameters();
            parameters.SignaturePackaging = FirmaXadesNet.Signature.Parameters.SignaturePackaging.ENVELOPED;
            parameters.InputMimeType = "text/xml";
            var enveloTransform = new FirmaXadesNet.Signature.Parameters.SignatureXPathExpression();
            enveloTransform.XPathExpression = "not(ancestor-or-self::ds:Signature)";
            // The ds prefix used in the expression must be registered here, or the XPath cannot
            // resolve it.
            enveloTransform.Namespaces.Add("ds", "http://www.w3.org/2000/09/xmldsig#");
            parameters.XPathTransformations.Add(enveloTransform);
            parameters.SignatureMethod = sha256 ? FirmaXadesNet.Crypto.SignatureMethod.RSAwithSHA256 : FirmaXadesNet.Crypto.SignatureMethod.RSAwithSHA1;

            var certificate = GetCertificates(certID);
            using (var signer = parameters.Signer = new FirmaXadesNet.Crypto.Signer(certificate))
            {
                using (var stream = new FileStream(filePath, FileMode.Open))
                {
                    var document = xades.Sign(stream, parameters);
                    // The stream is closed before Save writes the same path. The using block would
                    // only close it after Save, while the file is still open.
                    stream.Close();
                    document.Save(filePath);
                }
            }
        }

        /// <summary>
        /// Wraps an XPath expression in an XPath element and loads it into a .NET XPath transform
        /// with the XPath algorithm URI.
        /// </summary>
        private static System.Security.Cryptography.Xml.XmlDsigXPathTransform CreateXPathTransform(string XPathString)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement XPathElem = doc.CreateElement("XPath");
            XPathElem.InnerText = XPathString;

            System.Security.Cryptography.Xml.XmlDsigXPathTransform transform = new System.Security.Cryptography.Xml.XmlDsigXPathTransform();

            transform.LoadInnerXml(XPathElem.SelectNodes("."));
            transform.Algorithm = "http://www.w3.org/TR/1999/REC-xpath-19991116";
            return transform;
        }


        /// <summary>
        /// Gathers the certificates of the same four stores and returns the first one that has a
        /// private key, is currently valid and whose SerialNumber string exactly equals
        /// serialNumber. Otherwise it returns null.
        /// </summary>
        private static X509Certificate2 GetCertificates(string serialNumber)
        {
            X509Certificate2Collection certificatesCollection = new X509Certificate2Collection();

            GetFromStore(certificatesCollection, StoreName.My);
            GetFromStore(certificatesCollection, StoreName.AddressBook);
            GetFromStore(certificatesCollection, StoreName.TrustedPeople);
            GetFromStore(certificatesCollection, StoreName.TrustedPublisher);

            string certName = "";

            for (int i = 0; i < certificatesCollection.Count; i++)
            {
                bool hasPK = false;
                try
                {
                    hasPK = certificatesCollection[i].HasPrivateKey;
                }
                catch (Exception) { hasPK = false; }

                if (hasPK &&
                    certificatesCollection[i].NotAfter > DateTime.Now &&
                    certificatesCollection[i].NotBefore < DateTime.Now)
                {
                    certName = certificatesCollection[i].SubjectName.Decode(X500DistinguishedNameFlags.ForceUTF8Encoding);
                    // The CN is found by splitting on commas and equals signs, so a CN value that
                    // contains either character is cut short.
                    string[] subjectArr = certName.Split(',');
                    foreach (string s in subjectArr)
                    {
                        string[] rdn = s.Split('=');
                        if (rdn.Length == 2)
                        {
                            if (rdn[0].Trim().Equals("CN"))
                            {
                                certName = rdn[1];
                                break;
                            }
                        }
                    }
                    certName += " (do " + certificatesCollection[i].NotAfter.ToShortDateString() + ")";

                    if (serialNumber != null && serialNumber.Equals(certificatesCollection[i].SerialNumber))
                    {
                        return certificatesCollection[i];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Opens a store by name for the current user, read-only, and appends all of its
        /// certificates to col. The finally block closes the store even if Open throws.
        /// </summary>
        private static void GetFromStore(X509Certificate2Collection col, StoreName storeName)
        {
            X509Store store = new X509Store(storeName);
            try
            {
                store.Open(OpenFlags.ReadOnly);
                X509Certificate2Collection certificates = store.Certificates;
                for (int i = 0; i < certificates.Count; i++)
                {
                    col.Add(certificates[i]);
                }

            }
            finally
            {
                store.Close();
            }
        }
        #endregion

    }
}
