/*
 * End-to-end tests of the host actions: each builds messages, sends them through Host.Send and
 * checks the replies with the framework's own XML-DSig and CMS classes. Message supplies the
 * shared XAdES options that AssertVerifies expects back in the signed properties, so the two must
 * change together. Hash-based tests compute digests as the host's references expect them: SHA-256
 * over the exclusive C14N of each element in its own document.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using FastActiveX;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>Each action of the host, through the built program as the browser starts it.</summary>
    public class HostTests
    {
        /// <summary>
        /// Two Bordereau elements, B1 and B2, separated by a newline and spaces, so the signed text
        /// includes whitespace that must survive.
        /// </summary>
        const string Pes = "<PES_Aller xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"><EnTetePES><IdPost V=\"1\"/></EnTetePES>"
            + "<PES_DepenseAller><Bordereau Id=\"B1\"><Montant V=\"10\"/></Bordereau>\n  <Bordereau Id=\"B2\"><Montant V=\"20\"/></Bordereau></PES_DepenseAller></PES_Aller>";
        /// <summary>
        /// Certificate the host is expected to pick for signing; every verification checks against
        /// it.
        /// </summary>
        static readonly X509Certificate2 SigningCert = Host.Cert("jean-sign");

        static JObject Message(string action, object fastActiveX, object rest = null)
        {
            // Defaults shared by all tests; AssertVerifies reads these exact values back from the
            // signed properties.
            JObject options = JObject.FromObject(new
            {
                PublicKeyB64Auth = Host.B64("jean-auth"), ClaimedRole = "Ordonnateur", City = "Besançon", PostalCode = "69001",
                Oid = "1.2.250.1.131.1.5.18.21.1.4", Description = "Politique de signature", PolicyHashAlgorithm = "sha256",
                PolicyHashValue = "Jkd8BgZ1WZfGP1Nd4S4AG9RUuVZjcB3NZyMYq8QpH2g=", Spuri = "https://example.org/politique"
            });
            // Per-test options replace defaults of the same name; rest adds fields at the top
            // level beside action, tabID and fastActiveX.
            options.Merge(JObject.FromObject(fastActiveX));
            JObject message = new JObject { ["action"] = action, ["tabID"] = "7", ["fastActiveX"] = options };
            if (rest != null)
                message.Merge(JObject.FromObject(rest));
            return message;
        }

        static JObject SignPes(object fastActiveX, string xml)
        {
            return Message("FAST_signPES", fastActiveX, new { domDocument60 = new { PreserveWhiteSpace = true, LoadXML = xml } });
        }

        static XmlDocument Load(string xml)
        {
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(xml);
            return doc;
        }

        static string Unzip(string base64)
        {
            // Results of the hash-based actions arrive as base64 of gzip-compressed UTF-8 XML.
            using (var zip = new GZipStream(new MemoryStream(Convert.FromBase64String(base64)), CompressionMode.Decompress))
                return new StreamReader(zip, Encoding.UTF8).ReadToEnd();
        }

        static XmlNamespaceManager Ns(XmlDocument doc)
        {
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
            ns.AddNamespace("xad", XadesXml.XadesNamespaceUri);
            return ns;
        }

        /// <summary>SHA-256 of the exclusive C14N of an element, as the server computes it.</summary>
        static byte[] Digest(XmlElement element)
        {
            XmlDsigExcC14NTransform c14n = new XmlDsigExcC14NTransform();
            // The element is reloaded alone, as Signature.empreinteExcC14N digests it.
            c14n.LoadInput(Load(element.OuterXml));
            return c14n.GetDigestedOutput(SHA256.Create());
        }

        /// <summary>
        /// SignedXml counts an enveloped signature's position over the whole document, not inside the element
        /// referenced, so that only the first of several would verify: each is checked with the others taken out.
        /// </summary>
        static void AssertVerifies(XmlDocument doc, XmlElement signature)
        {
            // A copy, so the caller's document keeps all its signatures.
            XmlDocument alone = Load(doc.OuterXml);
            XmlNamespaceManager ns = Ns(alone);
            // Removes every signature but the one under test; this relies on each signature having
            // a distinct Id.
            foreach (XmlElement other in alone.SelectNodes("//ds:Signature[@Id!='" + signature.GetAttribute("Id") + "']", ns))
                other.ParentNode.RemoveChild(other);
            SignedXml signedXml = new SignedXml(alone);
            signedXml.LoadXml((XmlElement)alone.SelectSingleNode("//ds:Signature", ns));
            // true checks the signature value only, without building the certificate chain.
            Assert.True(signedXml.CheckSignature(SigningCert, true));
            XmlNode props = signature.SelectSingleNode("ds:Object/xad:QualifyingProperties/xad:SignedProperties/xad:SignedSignatureProperties", ns);
            Assert.NotNull(props.SelectSingleNode("xad:SigningTime", ns));
            // Message sets no DigestAlgorithmChoice, so a SHA-256 certificate digest is expected.
            Assert.Equal(Convert.ToBase64String(SHA256.Create().ComputeHash(SigningCert.RawData)),
                props.SelectSingleNode("xad:SigningCertificate/xad:Cert/xad:CertDigest/ds:DigestValue", ns).InnerText);
            string policy = "xad:SignaturePolicyIdentifier/xad:SignaturePolicyId/";
            // Expected values are in the same order as their paths below; the policy algorithm
            // "sha256" comes back as the SHA-256 URI.
            Assert.Equal(new[] { "1.2.250.1.131.1.5.18.21.1.4", "Politique de signature", SignedXml.XmlDsigSHA256Url,
                    "Jkd8BgZ1WZfGP1Nd4S4AG9RUuVZjcB3NZyMYq8QpH2g=", "https://example.org/politique", "Besançon", "69001", "Ordonnateur" },
                new[] { policy + "xad:SigPolicyId/xad:Identifier", policy + "xad:SigPolicyId/xad:Description",
                    policy + "xad:SigPolicyHash/ds:DigestMethod/@Algorithm", policy + "xad:SigPolicyHash/ds:DigestValue",
                    policy + "xad:SigPolicyQualifiers/xad:SigPolicyQualifier/xad:SPURI", "xad:SignatureProductionPlace/xad:City",
                    "xad:SignatureProductionPlace/xad:PostalCode", "xad:SignerRole/xad:ClaimedRoles/xad:ClaimedRole" }
                .Select(path => props.SelectSingleNode(path, ns).InnerText));
        }

        [Fact]
        public void VersionNamesTheThreeVersions()
        {
            // A version message carries no fastActiveX options; the reply names the DLL version
            // and echoes the web extension version sent.
            JObject reply = Host.Send(new JObject { ["action"] = "FAST_version", ["webExtensionVersion"] = "1.2.3", ["tabID"] = "7" })[0];
            Assert.Equal("FAST_getVersion", (string)reply["Type"]);
            string message = (string)reply["Message"];
            Assert.StartsWith("FastActiveX.dll version : " + FileVersionInfo.GetVersionInfo(typeof(Utils).Assembly.Location).FileVersion, message);
            Assert.EndsWith("Web extension version : 1.2.3", message);
        }

        [Fact]
        public void SignPesSignsEachBordereau()
        {
            // Unitary mode with two Ids must place one verifying signature inside each Bordereau.
            JObject reply = Host.Send(SignPes(new { InitListID = "B1;B2", SIGNATURE_UNITAIRE = "true" }, Pes))[0];
            Assert.Equal("0x0", (string)reply["Message"]["RetourCODE"]);
            XmlDocument doc = Load((string)reply["Message"]["Result"]);
            foreach (string id in new[] { "B1", "B2" })
                AssertVerifies(doc, (XmlElement)doc.SelectSingleNode("//Bordereau[@Id='" + id + "']/ds:Signature", Ns(doc)));
        }

        [Fact]
        public void SignPesFromGzipSignsTheWholeDocument()
        {
            string gzip;
            using (var output = new MemoryStream())
            {
                // The inner using closes the gzip stream before ToArray so its trailer is written;
                // ToArray still works on the closed MemoryStream.
                using (var zip = new GZipStream(output, CompressionMode.Compress))
                    zip.Write(Encoding.UTF8.GetBytes(Pes), 0, Encoding.UTF8.GetByteCount(Pes));
                gzip = Convert.ToBase64String(output.ToArray());
            }
            // Unitary mode off: one signature as last child of the root, covering the whole
            // document.
            JObject reply = Host.Send(Message("FAST_signPES", new { SIGNATURE_UNITAIRE = "false", PESGZIP = gzip }))[0];
            XmlDocument doc = Load((string)reply["Message"]["Result"]);
            AssertVerifies(doc, (XmlElement)doc.SelectSingleNode("/PES_Aller/ds:Signature", Ns(doc)));
        }

        [Fact]
        public void SignPesFromHashesGivesSignaturesThatVerifyInTheDocument()
        {
            XmlDocument pes = Load(Pes);
            JObject hashes = new JObject();
            foreach (XmlElement bordereau in pes.SelectNodes("//Bordereau"))
                hashes[bordereau.GetAttribute("Id")] = Convert.ToBase64String(Digest(bordereau));
            JObject reply = Host.Send(Message("FAST_signPES", new { }, new { hashData = hashes.ToString() }))[0];
            XmlDocument signatures = Load(Unzip((string)reply["Message"]["Result"]));
            Assert.Equal("Signatures", signatures.DocumentElement.Name);
            foreach (XmlElement signature in signatures.DocumentElement.ChildNodes)
            {
                // The first Reference points at "#B1" or "#B2"; dropping the # gives the Id to
                // look up.
                string id = signature.SelectSingleNode("ds:SignedInfo/ds:Reference", Ns(signatures)).Attributes["URI"].Value.Substring(1);
                // Appending each signature inside its element must give a document that verifies,
                // showing the preset digests match the enveloped transform.
                pes.SelectSingleNode("//Bordereau[@Id='" + id + "']").AppendChild(pes.ImportNode(signature, true));
            }
            foreach (XmlElement signature in pes.SelectNodes("//ds:Signature", Ns(pes)))
                AssertVerifies(pes, signature);
            // Exactly one signature per Bordereau, none lost or duplicated.
            Assert.Equal(2, pes.SelectNodes("//ds:Signature", Ns(pes)).Count);
        }

        [Fact]
        public void SignPlaceGivesADetachedSignatureOfTheFile()
        {
            byte[] hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("contenu du fichier"));
            // InitListID becomes the signature Id, so the Ids below are DOC1, DOC1-Reference and
            // DOC1-SignedProperties.
            JObject reply = Host.Send(Message("FAST_signPLACE", new { FILENAME = "facture.pdf", MIMETYPE = "application/pdf", InitListID = "DOC1" },
                new { hashData = Convert.ToBase64String(hash) }))[0];
            XmlDocument doc = Load(Unzip((string)reply["Message"]["Result"]));
            XmlNamespaceManager ns = Ns(doc);
            XmlElement signedInfo = (XmlElement)doc.SelectSingleNode("/ds:Signature[@Id='DOC1']/ds:SignedInfo", ns);
            Assert.Equal(Convert.ToBase64String(hash), signedInfo.SelectSingleNode("ds:Reference[@URI='facture.pdf']/ds:DigestValue", ns).InnerText);
            XmlElement signedProperties = (XmlElement)doc.SelectSingleNode("//xad:SignedProperties", ns);
            Assert.Equal(Convert.ToBase64String(Digest(signedProperties)), signedInfo.SelectSingleNode("ds:Reference[@URI='#DOC1-SignedProperties']/ds:DigestValue", ns).InnerText);
            Assert.Equal("application/pdf", signedProperties.SelectSingleNode("xad:SignedDataObjectProperties/xad:DataObjectFormat[@ObjectReference='#DOC1-Reference']/xad:MimeType", ns).InnerText);
            byte[] value = Convert.FromBase64String(doc.SelectSingleNode("//ds:SignatureValue", ns).InnerText);
            // The value is checked against the SHA-256 digest of the canonical SignedInfo, as
            // signerEmpreinte computed it.
            Assert.True(Utils.verify(Digest(signedInfo), value, "sha256", SigningCert.PublicKey));
        }

        [Fact]
        public void SignPkcs7SignsTheGivenBytes()
        {
            byte[] hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("%PDF-1.4"));
            // The given bytes are signed as attached content, so the decoded content must equal
            // them.
            JObject reply = Host.Send(Message("FAST_signPKCS7", new { PdfHashB64ToSign = Convert.ToBase64String(hash) }, new { domDocument60 = new { } }))[0];
            SignedCms cms = new SignedCms();
            cms.Decode(Convert.FromBase64String((string)reply["Message"]["Result"]));
            Assert.Equal(hash, cms.ContentInfo.Content);
            // Signature only, without chain validation.
            cms.CheckSignature(true);
            Assert.Equal(SigningCert, cms.SignerInfos[0].Certificate);
        }

        [Fact]
        public void SignCertificateGivesTheSigningCertificateThatTheSigningActionsThenUse()
        {
            // Both messages go to one host process; the second has PublicKeyB64Auth empty, so
            // CertAccepted decides and must give the signing certificate.
            var replies = Host.Send(Message("FAST_signCertificate", new { }),
                Message("FAST_signPKCS7", new { PublicKeyB64Auth = "", CertAccepted = Host.B64("jean-sign"), PdfHashB64ToSign = "AAEC" }, new { domDocument60 = new { } }));
            Assert.Equal(Host.B64("jean-sign"), (string)replies[0]["Message"]);
            // The tabID sent is echoed back as TabID.
            Assert.Equal("7", (string)replies[0]["TabID"]);
            SignedCms cms = new SignedCms();
            cms.Decode(Convert.FromBase64String((string)replies[1]["Message"]["Result"]));
            Assert.Equal(SigningCert, cms.SignerInfos[0].Certificate);
        }

        [Fact]
        public void ErrorsGiveTheirCodeAndTheHostGoesOn()
        {
            // Three failing requests in one process: an unknown certificate (0x2), a certificate
            // without QCStatements while they are required (0x3), and unclosed XML (0x1); the
            // final version message shows the host still answers afterwards.
            var replies = Host.Send(
                Message("FAST_signPKCS7", new { PublicKeyB64Auth = Convert.ToBase64String(Encoding.UTF8.GetBytes("absent")), PdfHashB64ToSign = "AAEC" }, new { domDocument60 = new { } }),
                Message("FAST_signPKCS7", new { PublicKeyB64Auth = Host.B64("paul-auth"), QcstatementEnabled = "true", PdfHashB64ToSign = "AAEC" }, new { domDocument60 = new { } }),
                SignPes(new { }, "<PES_Aller><Bordereau Id=\"B1\"></PES_Aller>"),
                new JObject { ["action"] = "FAST_version", ["webExtensionVersion"] = "1.2.3" });
            Assert.Equal(new[] { "0x2", "0x3", "0x1" }, replies.Take(3).Select(reply => (string)reply["Message"]["RetourCODE"]));
            // Each failure gives no Result but a non-empty comment.
            Assert.All(replies.Take(3), reply => Assert.Null((string)reply["Message"]["Result"]));
            Assert.All(replies.Take(3), reply => Assert.NotEmpty((string)reply["Message"]["RetourComment"]));
            Assert.Equal("FAST_getVersion", (string)replies[3]["Type"]);
        }
    }
}
