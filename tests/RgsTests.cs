/*
 * Builds a small trusted-service status list in XML with two providers and four services,
 * optionally signs it with an enveloped XML signature using the test CA's private key, and runs
 * RGSVerify on it. The first test passes the signed list with the CA's subject and checks which
 * services come back as signing services and how certificates are matched against them. The second
 * expects initRGS to return false for altered content, no signature, an unknown authority name, or
 * a signature over one provider only.
 */
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using FastRGS;
using Xunit;

namespace Tests
{
    /// <summary>RGSVerify on a trusted-service list made here and signed with the test CA's key.</summary>
    public class RgsTests
    {
        /// <summary>
        /// Each service's rule suffix is appended to this prefix; a null rule omits the URI
        /// element, as for "AC Sans règle".
        /// </summary>
        const string Rules = "http://uri.etsi.org/TrstSvc/eSigDir-1999-93-EC-TrustedList/schemerules/FR/";
        static readonly string CaDn = Host.Cert("ca").Subject;

        static string Service(string name, string cert, string rule)
        {
            return "<tsl:TSPService><tsl:ServiceInformation><tsl:ServiceName><tsl:Name>" + name + "</tsl:Name></tsl:ServiceName>"
                + "<tsl:ServiceDigitalIdentity><tsl:DigitalId><tsl:X509Certificate>" + Host.B64(cert) + "</tsl:X509Certificate></tsl:DigitalId></tsl:ServiceDigitalIdentity>"
                + "<tsl:ServiceStatus>granted</tsl:ServiceStatus>" + (rule == null ? "" : "<tsl:SchemeServiceDefinitionURI><tsl:URI>" + Rules + rule + "</tsl:URI></tsl:SchemeServiceDefinitionURI>")
                + "</tsl:ServiceInformation></tsl:TSPService>";
        }

        static string Provider(string name, params string[] services)
        {
            // The Id drops spaces, so "Prestataire A" becomes "PrestataireA", the target of the
            // "#PrestataireA" reference below.
            return "<tsl:TrustServiceProvider Id=\"" + name.Replace(" ", "") + "\"><tsl:TSPInformation><tsl:TSPName><tsl:Name>" + name + "</tsl:Name></tsl:TSPName></tsl:TSPInformation>"
                + "<tsl:TSPServices>" + string.Concat(services) + "</tsl:TSPServices></tsl:TrustServiceProvider>";
        }

        static XmlDocument List(bool signed, string uri = "")
        {
            // Whitespace is kept so the content checked later matches what the signature was
            // computed over.
            XmlDocument list = new XmlDocument { PreserveWhitespace = true };
            list.LoadXml("<tsl:TrustServiceStatusList xmlns:tsl=\"http://uri.etsi.org/02231/v2#\"><tsl:TrustServiceProviderList>"
                + Provider("Prestataire A", Service("AC Signature", "jean-sign", "Signature-3-Stars"), Service("AC Authentification", "jean-auth", "Authentication-3-Stars"))
                + Provider("Prestataire B", Service("AC Mixte", "paul-sign", "Authentication-Signature-2-Stars"), Service("AC Sans règle", "paul-auth", null))
                + "</tsl:TrustServiceProviderList></tsl:TrustServiceStatusList>");
            if (signed)
            {
                // The private key comes from the .pfx file beside the CA's .cer.
                SignedXml signedXml = new SignedXml(list) { SigningKey = new X509Certificate2(Host.CertPath("ca").Replace(".cer", ".pfx"), "test").PrivateKey };
                // An empty URI covers the whole document; "#PrestataireA" covers only that
                // provider element.
                Reference reference = new Reference(uri);
                // The Signature is appended inside the signed root, so this transform leaves it
                // out of the digest.
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                signedXml.AddReference(reference);
                signedXml.ComputeSignature();
                list.DocumentElement.AppendChild(list.ImportNode(signedXml.GetXml(), true));
            }
            return list;
        }

        [Fact]
        public void ListSignedByTheAuthorityGivesItsSigningServices()
        {
            XmlDocument list = List(true);
            RGSVerify verify = new RGSVerify();
            Assert.True(verify.initRGS(CaDn, ref list));
            var signing = verify.getObject().getRGSACSignElements();
            // Expected are only the services whose rule names Signature, in document order, with
            // star count and non-empty habilitations.
            Assert.Equal(new[] { "AC Signature|3|Signature", "AC Mixte|2|Authentification,Signature" },
                signing.Select(e => e.getElementName() + "|" + e.getElementNbreEtoiles() + "|" + string.Join(",", e.getElementHabilitations().Where(r => r != ""))));
            // Found because "AC Signature" was built from this very certificate.
            Assert.Equal("AC Signature", verify.isPublicKeySignRGS(Host.Cert("jean-sign"), signing).getElementName());
            Assert.False(verify.isPublicKeyFiltreSignRGS(Host.Cert("jean-auth"), signing));
        }

        [Fact]
        public void ListIsRefusedWhenTamperedUnsignedPartlySignedOrFromAnUnknownAuthority()
        {
            XmlDocument tampered = List(true), unsigned = List(false), known = List(true), partial = List(true, "#PrestataireA");
            // The first tsl:Name is provider A's name, changed after signing so the digest no
            // longer matches.
            tampered.GetElementsByTagName("tsl:Name")[0].InnerText = "Prestataire Z";
            Assert.False(new RGSVerify().initRGS(CaDn, ref tampered));
            Assert.False(new RGSVerify().initRGS(CaDn, ref unsigned));
            Assert.False(new RGSVerify().initRGS("CN=Autorité inconnue", ref known));
            Assert.False(new RGSVerify().initRGS(CaDn, ref partial));
        }
    }
}
