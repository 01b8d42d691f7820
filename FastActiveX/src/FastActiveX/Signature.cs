/*
 * Produces XAdES signatures of XML documents, XAdES signatures over digests supplied by the
 * caller, and attached PKCS#7 signatures, each with a certificate chosen for that call. The caller
 * sets the string properties and then calls one public action. Each signing action, and
 * getNonRepudiationCertificate, first runs choisirCertificat, which resets and fills the shared
 * Utils certificate state and stops with a RetourCODE when no usable certificate is found.
 * Whole-XML signing goes through signerElement and XadesXml, while digest-based signing assembles
 * SignedInfo itself in signerEmpreinte; both share the reference, KeyInfo and QualifyingProperties
 * builders. Exceptions are caught per action and become RetourCODE 0x1, with null for actions that
 * return a document.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using MSXML2;

namespace FastActiveX
{
    /// <summary>
    /// Signature XAdES des documents XML, signature PKCS#7 et choix du certificat du signataire.
    /// </summary>
    public class Signature
    {
        /// <summary>
        /// Level comes from the LogLevel setting, parsed ignoring case, so "verbose" and "Verbose"
        /// both work; a name that is not a TraceLevel member makes Enum.Parse throw while the class
        /// is first initialised, and every later use of Signature then fails.
        /// </summary>
        static TraceSwitch swt = new TraceSwitch("FastActiveXLog", "Logger du composant FastActiveX")
        {
            Level = (TraceLevel)Enum.Parse(typeof(TraceLevel), Properties.Settings.Default.LogLevel, true)
        };

        //Les DataObjects (QualifyingProperties XAdES) de la signature en cours de calcul, lus par XadesXml.GetIdElement
        public static List<DataObject> ObjectList = new List<DataObject>();

        /// <summary>
        /// Ids of the elements to sign one by one, replaced by initListID and read by signerPES
        /// only in unitary mode; empty until initListID is called.
        /// </summary>
        private List<string> listID = new List<string>();

        public string ClaimedRole { get; set; }
        public string GetCertificateMode { get; set; }
        public string CertAccepted { get; set; }
        public string PublicKeyB64Auth { get; set; }
        public string URL { get; set; }
        /// <summary>
        /// Compared with "true" ignoring case; any other value, null included, makes signerPES sign
        /// the whole document once.
        /// </summary>
        public string SIGNATURE_UNITAIRE { get; set; }
        public string SESSION_ID { get; set; }
        public string PdfHashB64ToSign { get; set; }
        public string NODEREF_ID { get; set; }
        public string FILENAME { get; set; }
        public string MIMETYPE { get; set; }
        public string POST_ENABLED { get; set; }
        /// <summary>
        /// Only the exact string "sha1" selects SHA-1 for reference digests, the certificate
        /// digest, the RSA method and the PKCS#7 digest; any other value, null or "SHA1" included,
        /// gives SHA-256.
        /// </summary>
        public string DigestAlgorithmChoice { get; set; }
        public string City { get; set; }
        public string PostalCode { get; set; }
        public string OSVersion { get; set; }
        public string Navigator { get; set; }
        public string Description { get; set; }
        public string Oid { get; set; }
        public string Spuri { get; set; }
        public string PolicyHashAlgorithm { get; set; }
        public string PolicyHashValue { get; set; }
        public string ProgramName { get; set; }
        public bool QcstatementEnabled { get; set; }

        /// <summary>
        /// Set by succes, echec and choisirCertificat: 0x0 done, 0x1 exception, 0x2 no certificate,
        /// 0x3 certificate without QCStatements, with RetourCOMMENT holding the matching text.
        /// </summary>
        public string RetourCODE { get; set; }
        public string RetourCOMMENT { get; set; }
        public string PdfHashB64Signe { get; set; }
        public string PublicKeyB64UsedToSign { get; set; }

        /// <summary>
        /// Each log method tests the switch first, so a message is written only when the configured
        /// level reaches it: with Warning set, logError and logWarning write while logInfo and
        /// logVerbose do nothing.
        /// </summary>
        public static void logVerbose(string data)
        {
            if (swt.TraceVerbose)
                Trace.WriteLine(data, "FastActiveX");
        }

        public static void logInfo(string data)
        {
            if (swt.TraceInfo)
                Trace.TraceInformation(data);
        }

        public static void logWarning(string data)
        {
            if (swt.TraceWarning)
                Trace.TraceWarning(data);
        }

        public static void logError(string data)
        {
            if (swt.TraceError)
                Trace.TraceError(data);
        }

        /// <summary>
        /// Retourne la fenêtre principale d'un processus du navigateur, IntPtr.Zero s'il n'y en a pas.
        /// </summary>
        public static IntPtr getWindowHandle(string navigator)
        {
            // Processes of that name without a main window report IntPtr.Zero and are skipped; the
            // first one that has a window wins.
            foreach (Process process in Process.GetProcessesByName(navigator))
            {
                if (process.MainWindowHandle != IntPtr.Zero)
                    return process.MainWindowHandle;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Les Id des éléments à signer, séparés par des ';'.
        /// </summary>
        public void initListID(string ids)
        {
            // Replaces the whole list and drops empty entries, so "B1;;B2;" gives B1 and B2, and
            // an empty string gives an empty list, which makes signerPES sign the whole document;
            // a null argument throws.
            listID = ids.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        public string getVersion()
        {
            // Reads the file version of the assembly file on disk, not the assembly version.
            return FileVersionInfo.GetVersionInfo(typeof(Signature).Assembly.Location).FileVersion;
        }

        /// <summary>
        /// Signe le PES en XAdES enveloppé: un élément par Id de la liste en signature unitaire, sinon le document entier.
        /// </summary>
        public DOMDocument60 signerPES(ref DOMDocument60 doc)
        {
            logVerbose("On rentre dans la fonction signerPES");
            try
            {
                // Must run before any signing: it fills Utils.certificatSignataire, which the key,
                // KeyInfo and certificate digest read; on false RetourCODE is already set.
                if (!choisirCertificat())
                    return null;
                // Whitespace is kept because the reference digests are computed over the text
                // nodes as loaded; dropping them would sign a different text from the one
                // returned.
                XmlDocument xml = new XmlDocument { PreserveWhitespace = true };
                xml.LoadXml(doc.xml);
                // Each Id gets its own signature in the same XmlDocument, in list order, so later
                // signatures are computed on a document that already holds the earlier ones; a
                // missing Id throws and the call returns null.
                if (string.Equals(SIGNATURE_UNITAIRE, "true", StringComparison.OrdinalIgnoreCase) && listID.Count > 0)
                {
                    foreach (string id in listID)
                        signerElement(xml, id);
                }
                else
                    signerElement(xml, null);
                doc.loadXML(xml.OuterXml);
                succes();
                return doc;
            }
            catch (Exception e)
            {
                echec(e);
                return null;
            }
        }

        /// <summary>
        /// Signe les bordereaux à partir de leurs empreintes calculées par le serveur (Id -> empreinte base64).
        /// Retourne un document dont la racine Signatures contient une signature par bordereau.
        /// </summary>
        public DOMDocument60 signerBordereauxHash(Dictionary<string, string> hashData)
        {
            logVerbose("On rentre dans la fonction signerBordereauxHash");
            try
            {
                if (!choisirCertificat())
                    return null;
                // Root gathering one ds:Signature per dictionary entry; an empty dictionary gives
                // an empty Signatures element.
                XmlDocument signatures = new XmlDocument();
                signatures.AppendChild(signatures.CreateElement("Signatures"));
                foreach (KeyValuePair<string, string> bordereau in hashData)
                {
                    // The preset digest must be what the enveloped and exclusive C14N transforms
                    // give for the element with that Id, so that the signature verifies once
                    // appended inside it; invalid base64 throws and ends the call with 0x1.
                    Reference reference = creerReference("#" + bordereau.Key);
                    reference.DigestValue = Convert.FromBase64String(bordereau.Value);
                    // A fresh GUID per signature keeps every Signature Id and SignedProperties Id
                    // distinct inside the Signatures root.
                    XmlElement signature = signerEmpreinte(reference, "Signature-" + Guid.NewGuid(), false);
                    signatures.DocumentElement.AppendChild(signatures.ImportNode(signature, true));
                }
                return charger(signatures);
            }
            catch (Exception e)
            {
                echec(e);
                return null;
            }
        }

        /// <summary>
        /// Signature XAdES détachée d'un fichier à partir de son empreinte: la Reference porte FILENAME.
        /// </summary>
        public DOMDocument60 signPLACE(string hashData, string listID)
        {
            logVerbose("On rentre dans la fonction signPLACE");
            try
            {
                if (!choisirCertificat())
                    return null;
                // The listID parameter, not the field, names the signature: with "DOC1" the
                // Signature Id is DOC1, the Reference Id DOC1-Reference and the SignedProperties
                // Id DOC1-SignedProperties.
                string idSignature = string.IsNullOrEmpty(listID) ? "Signature-" + Guid.NewGuid() : listID;
                // The Reference points at the file name with no transforms, so the caller's digest
                // is used as is; its Id is what DataObjectFormat refers to.
                Reference reference = new Reference(FILENAME) { Id = idSignature + "-Reference", DigestMethod = methodeEmpreinte(DigestAlgorithmChoice) };
                reference.DigestValue = Convert.FromBase64String(hashData);
                XmlDocument signature = new XmlDocument();
                signature.AppendChild(signature.ImportNode(signerEmpreinte(reference, idSignature, true), true));
                return charger(signature);
            }
            catch (Exception e)
            {
                echec(e);
                return null;
            }
        }

        /// <summary>
        /// Signature PKCS#7 (contenu attaché) des octets de PdfHashB64ToSign, rendue dans PdfHashB64Signe.
        /// </summary>
        public void signPKCS7()
        {
            logVerbose("On rentre dans la fonction signPKCS7");
            try
            {
                if (!choisirCertificat())
                    return;
                // false embeds the content, so the decoded bytes travel inside the CMS structure
                // with the signature.
                SignedCms cms = new SignedCms(new ContentInfo(Convert.FromBase64String(PdfHashB64ToSign)), false);
                CmsSigner signer = new CmsSigner(Utils.certificatSignataire);
                // The digest OID follows the same sha1 test as the XML methods, so one
                // DigestAlgorithmChoice gives the same hash on the PKCS#7 and XAdES paths.
                signer.DigestAlgorithm = new Oid(sha1(DigestAlgorithmChoice) ? "1.3.14.3.2.26" : "2.16.840.1.101.3.4.2.1");
                cms.ComputeSignature(signer);
                PdfHashB64Signe = Convert.ToBase64String(cms.Encode());
                // Holds the whole DER certificate in base64, not just its key.
                PublicKeyB64UsedToSign = Convert.ToBase64String(Utils.certificatSignataire.RawData);
                succes();
            }
            catch (Exception e)
            {
                echec(e);
            }
        }

        /// <summary>
        /// Rend dans PublicKeyB64UsedToSign le certificat de non-répudiation choisi.
        /// </summary>
        public void getNonRepudiationCertificate()
        {
            logVerbose("On rentre dans la fonction getNonRepudiationCertificate");
            try
            {
                if (!choisirCertificat())
                    return;
                PublicKeyB64UsedToSign = Convert.ToBase64String(Utils.certificatSignataire.RawData);
                succes();
            }
            catch (Exception e)
            {
                echec(e);
            }
        }

        private bool choisirCertificat()
        {
            // Shared static state is reset first, so a certificate chosen by an earlier call is
            // never reused when this lookup finds nothing, and the whole-chain flag starts off.
            Utils.navigator = Navigator;
            Utils.certificatSignataire = null;
            Utils.certificateToSendWithResponse = false;
            if (string.Equals(GetCertificateMode, "select", StringComparison.OrdinalIgnoreCase))
                Utils.selectCertificate();
            else
                Utils.getUserCertificatByPublicKeyB64(string.IsNullOrEmpty(CertAccepted) ? PublicKeyB64Auth : CertAccepted, Utils.certRole.signataire);

            // 0x2 when neither path set a certificate, 0x3 when QCStatements are required and
            // Utils.checkQcStatement fails; both are logged and make the caller return without
            // signing.
            if (Utils.certificatSignataire == null)
            {
                RetourCODE = "0x2";
                RetourCOMMENT = "Aucun certificat de signature n'a été trouvé ou choisi";
            }
            else if (QcstatementEnabled && !Utils.checkQcStatement())
            {
                RetourCODE = "0x3";
                RetourCOMMENT = "Le certificat de signature n'est pas qualifié (pas d'extension QCStatements)";
            }
            else
                return true;
            logError(RetourCOMMENT);
            return false;
        }

        private void succes()
        {
            RetourCODE = "0x0";
            RetourCOMMENT = "Signature effectuée";
        }

        private void echec(Exception e)
        {
            RetourCODE = "0x1";
            // Only the exception message goes to RetourCOMMENT; the full exception with its stack
            // goes to the log.
            RetourCOMMENT = "Erreur lors de la signature : " + e.Message;
            logError(e.ToString());
        }

        private static DOMDocument60 charger(XmlDocument xml)
        {
            // The whitespace flag is set in the initializer so it is in effect when loadXML parses
            // the signed text.
            DOMDocument60 doc = new DOMDocument60 { preserveWhiteSpace = true };
            doc.loadXML(xml.OuterXml);
            return doc;
        }

        /// <summary>
        /// Calcule avec XadesXml la signature enveloppée de l'élément d'Id donné (du document entier sans Id)
        /// et l'ajoute comme dernier enfant de cet élément (de la racine).
        /// </summary>
        private void signerElement(XmlDocument xml, string id)
        {
            // A new XadesXml per call, so references are resolved against the document as it
            // stands, earlier signatures included.
            XadesXml signedXml = new XadesXml(xml);
            // Without an Id the root is the target and the reference URI is empty, which covers
            // the whole document.
            XmlElement cible = id == null ? xml.DocumentElement : signedXml.GetIdElement(xml, id);
            if (cible == null)
                throw new CryptographicException("L'élément d'Id " + id + " est introuvable dans le document");
            string idSignature = "Signature-" + Guid.NewGuid();
            DataObject qualifyingProperties = creerQualifyingProperties(idSignature, null);
            // Cleared and refilled before ComputeSignature so that, when the SignedProperties
            // reference is resolved, only this signature's properties can be found.
            ObjectList.Clear();
            ObjectList.Add(qualifyingProperties);

            signedXml.SigningKey = Utils.certificatSignataire.PrivateKey;
            signedXml.Signature.Id = idSignature;
            signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
            signedXml.SignedInfo.SignatureMethod = methodeSignature();
            signedXml.AddReference(creerReference(id == null ? "" : "#" + id));
            signedXml.AddObject(qualifyingProperties);
            signedXml.AddReference(creerReferenceSignedProperties(idSignature));
            signedXml.KeyInfo = creerKeyInfo();
            signedXml.ComputeSignature();
            // Appended as last child after ComputeSignature; the enveloped-signature transform of
            // the data reference removes it again when the digest is checked.
            cible.AppendChild(xml.ImportNode(signedXml.GetXml(), true));
        }

        /// <summary>
        /// Construit une signature dont la Reference des données porte déjà son empreinte: l'empreinte des
        /// SignedProperties et la valeur de signature (Utils.getRSASignatureFromDigest) sont calculées ici.
        /// </summary>
        private XmlElement signerEmpreinte(Reference reference, string idSignature, bool dataObjectFormat)
        {
            // DataObjectFormat is added only for detached signatures, pointing at the data
            // Reference Id.
            DataObject qualifyingProperties = creerQualifyingProperties(idSignature, dataObjectFormat ? reference.Id : null);
            Reference referenceSignedProperties = creerReferenceSignedProperties(idSignature);
            // Data[0] is the QualifyingProperties element, and its first child is
            // SignedProperties, the first element creerQualifyingProperties appends.
            XmlElement signedProperties = (XmlElement)qualifyingProperties.Data[0].FirstChild;
            // Must be filled in before SignedInfo is serialized below, since SignedInfo carries
            // every DigestValue and the signature value covers them.
            referenceSignedProperties.DigestValue = empreinteExcC14N(signedProperties);

            SignedInfo signedInfo = new SignedInfo();
            signedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
            signedInfo.SignatureMethod = methodeSignature();
            signedInfo.AddReference(reference);
            signedInfo.AddReference(referenceSignedProperties);

            System.Security.Cryptography.Xml.Signature signature = new System.Security.Cryptography.Xml.Signature();
            signature.Id = idSignature;
            signature.SignedInfo = signedInfo;
            // The hash name passed must be the one empreinteExcC14N used for the SignedInfo
            // digest, which the shared sha1 test ensures.
            signature.SignatureValue = Utils.getRSASignatureFromDigest(empreinteExcC14N(signedInfo.GetXml()),
                sha1(DigestAlgorithmChoice) ? "sha1" : "sha256", Utils.certificatSignataire.PrivateKey);
            signature.KeyInfo = creerKeyInfo();
            // ds:Object lies outside SignedInfo, so adding it after the value is computed is
            // enough; its SignedProperties are covered through the reference digest set above.
            signature.AddObject(qualifyingProperties);
            return signature.GetXml();
        }

        private byte[] empreinteExcC14N(XmlElement element)
        {
            // The element is copied into its own document, so its canonical form depends only on
            // the element and the namespaces it uses; exclusive C14N gives the same bytes inside
            // the final signature, which is why precomputed digests verify.
            XmlDocument xml = new XmlDocument { PreserveWhitespace = true };
            xml.LoadXml(element.OuterXml);
            XmlDsigExcC14NTransform c14n = new XmlDsigExcC14NTransform();
            c14n.LoadInput(xml);
            return c14n.GetDigestedOutput(hachage());
        }

        private Reference creerReference(string uri)
        {
            Reference reference = new Reference(uri) { DigestMethod = methodeEmpreinte(DigestAlgorithmChoice) };
            // Enveloped transform first, so a ds:Signature inside the referenced element is
            // removed before canonicalization, and a digest taken before signing still matches
            // afterwards.
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            reference.AddTransform(new XmlDsigExcC14NTransform());
            return reference;
        }

        private Reference creerReferenceSignedProperties(string idSignature)
        {
            // The URI must match the Id creerQualifyingProperties gives SignedProperties,
            // idSignature plus "-SignedProperties"; Type marks the target as XAdES signed
            // properties.
            Reference reference = new Reference("#" + idSignature + "-SignedProperties") { DigestMethod = methodeEmpreinte(DigestAlgorithmChoice) };
            reference.Type = "http://uri.etsi.org/01903/v1.2.2#SignedProperties";
            reference.AddTransform(new XmlDsigExcC14NTransform());
            return reference;
        }

        private KeyInfo creerKeyInfo()
        {
            KeyInfo keyInfo = new KeyInfo();
            X509Certificate2 cert = Utils.certificatSignataire;
            // The whole chain goes in only when Utils.certificateToSendWithResponse is set;
            // choisirCertificat clears it before each lookup.
            keyInfo.AddClause(Utils.certificateToSendWithResponse ? new KeyInfoX509Data(cert, X509IncludeOption.WholeChain) : new KeyInfoX509Data(cert));
            return keyInfo;
        }

        /// <summary>
        /// ds:Object/xad:QualifyingProperties portant les SignedProperties XAdES de la signature.
        /// </summary>
        private DataObject creerQualifyingProperties(string idSignature, string idReference)
        {
            X509Certificate2 cert = Utils.certificatSignataire;
            XmlDocument xml = new XmlDocument();
            // Target ties the properties to the ds:Signature with that Id.
            XmlElement qualifying = (XmlElement)xml.AppendChild(xml.CreateElement("xad", "QualifyingProperties", XadesXml.XadesNamespaceUri));
            qualifying.SetAttribute("Target", "#" + idSignature);
            XmlElement signedProperties = ajouter(qualifying, "SignedProperties");
            signedProperties.SetAttribute("Id", idSignature + "-SignedProperties");
            XmlElement proprietes = ajouter(signedProperties, "SignedSignatureProperties");
            // UTC time taken when the properties are built, so it lies inside the signed digest.
            ajouter(proprietes, "SigningTime", XmlConvert.ToString(DateTime.UtcNow, XmlDateTimeSerializationMode.Utc));

            XmlElement certificat = ajouter(ajouter(proprietes, "SigningCertificate"), "Cert");
            // The certificate digest covers the DER bytes with the signature's hash algorithm.
            ajouterEmpreinte(ajouter(certificat, "CertDigest"), DigestAlgorithmChoice,
                Convert.ToBase64String(hachage().ComputeHash(cert.RawData)));
            XmlElement issuerSerial = ajouter(certificat, "IssuerSerial");
            ajouter(issuerSerial, "X509IssuerName", cert.Issuer, SignedXml.XmlDsigNamespaceUrl);
            // SerialNumber is hex; the leading "0" stops BigInteger from reading a high first
            // digit as negative: "80" alone parses as -128, "080" as 128, written here in decimal.
            ajouter(issuerSerial, "X509SerialNumber", BigInteger.Parse("0" + cert.SerialNumber, NumberStyles.HexNumber).ToString(), SignedXml.XmlDsigNamespaceUrl);

            // Policy elements appear only with an Oid; Description, the policy hash and SPURI are
            // then written even when null, as empty elements.
            if (!string.IsNullOrEmpty(Oid))
            {
                XmlElement politique = ajouter(ajouter(proprietes, "SignaturePolicyIdentifier"), "SignaturePolicyId");
                XmlElement sigPolicyId = ajouter(politique, "SigPolicyId");
                ajouter(sigPolicyId, "Identifier", Oid);
                ajouter(sigPolicyId, "Description", Description);
                ajouterEmpreinte(ajouter(politique, "SigPolicyHash"), PolicyHashAlgorithm, PolicyHashValue);
                ajouter(ajouter(ajouter(politique, "SigPolicyQualifiers"), "SigPolicyQualifier"), "SPURI", Spuri);
            }
            // With only one of City or PostalCode set, the other is written as an empty element.
            if (!string.IsNullOrEmpty(City) || !string.IsNullOrEmpty(PostalCode))
            {
                XmlElement lieu = ajouter(proprietes, "SignatureProductionPlace");
                ajouter(lieu, "City", City);
                ajouter(lieu, "PostalCode", PostalCode);
            }
            if (!string.IsNullOrEmpty(ClaimedRole))
                ajouter(ajouter(ajouter(proprietes, "SignerRole"), "ClaimedRoles"), "ClaimedRole", ClaimedRole);

            // Only detached signatures pass an idReference; the MIME type is added only when
            // known.
            if (idReference != null)
            {
                XmlElement format = ajouter(ajouter(signedProperties, "SignedDataObjectProperties"), "DataObjectFormat");
                format.SetAttribute("ObjectReference", "#" + idReference);
                if (!string.IsNullOrEmpty(MIMETYPE))
                    ajouter(format, "MimeType", MIMETYPE);
            }

            DataObject dataObject = new DataObject();
            dataObject.Data = xml.ChildNodes;
            return dataObject;
        }

        private static XmlElement ajouter(XmlElement parent, string nom, string texte = null, string espace = XadesXml.XadesNamespaceUri)
        {
            // Any namespace other than XAdES gets the ds prefix; text is set only when given, and
            // the appended element is returned so calls can be nested.
            XmlElement element = parent.OwnerDocument.CreateElement(espace == XadesXml.XadesNamespaceUri ? "xad" : "ds", nom, espace);
            if (texte != null)
                element.InnerText = texte;
            return (XmlElement)parent.AppendChild(element);
        }

        private static void ajouterEmpreinte(XmlElement parent, string algorithme, string valeur)
        {
            XmlElement methode = ajouter(parent, "DigestMethod", null, SignedXml.XmlDsigNamespaceUrl);
            // The URI follows the sha1 test, so a policy hash named anything but "sha1" is
            // declared as SHA-256.
            methode.SetAttribute("Algorithm", methodeEmpreinte(algorithme));
            ajouter(parent, "DigestValue", valeur, SignedXml.XmlDsigNamespaceUrl);
        }

        private static bool sha1(string algorithme)
        {
            return algorithme == "sha1";
        }

        private static string methodeEmpreinte(string algorithme)
        {
            return sha1(algorithme) ? SignedXml.XmlDsigSHA1Url : SignedXml.XmlDsigSHA256Url;
        }

        private HashAlgorithm hachage()
        {
            return sha1(DigestAlgorithmChoice) ? (HashAlgorithm)SHA1.Create() : SHA256.Create();
        }

        private string methodeSignature()
        {
            return sha1(DigestAlgorithmChoice) ? SignedXml.XmlDsigRSASHA1Url : SignedXml.XmlDsigRSASHA256Url;
        }
    }
}
