/*
 * Loads a signed trust list into an RGSObject and tests certificates against it. initRGS first
 * looks up the issuing certificate by subject DN in the CertificateAuthority store. It then checks
 * that the document carries exactly one XML signature that verifies with that certificate and
 * covers the root, and only then parses providers and services. Each step returns false to stop
 * the chain, so getObject gives a filled object only after a parse has run; before that it is
 * null. initAC sets the certificate without reading any list.
 */
using System;
using System.Xml;
using System.Linq;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;


namespace FastRGS
{
    public class RGSVerify
    {
        public enum InterditType
        {
            provider,
            certificat
        }

        #region Variable_de_Classe
        private RGSObject obj;
        private System.Security.Cryptography.X509Certificates.X509Certificate2 certAC = null;
        /// <summary>
        /// Name table for the namespace manager used in parsing. It is separate from the document's
        /// own table.
        /// </summary>
        private NameTable nt;

        #endregion

        #region GetterSetter
        public RGSObject getObject()
        {
            return this.obj;
        }

        public X509Certificate2 getACX509()
        {
            return this.certAC;
        }
        #endregion

        public RGSVerify()
        {
             nt = new NameTable();
        }

        /// <summary>
        /// Also returns false when the store holds no certificate with this exact subject, and
        /// certAC is still overwritten with that null.
        /// </summary>
        public bool initRGS(string dn, ref System.Xml.XmlDocument paramXML)
        {

            certAC = getACEmetteurFromDN(dn);
            if (certAC != null)
            {
                

                if (isDgmeXmlTrustWorthy(ref paramXML))
                {
                    if (traiterFichierDGME(ref paramXML))
                    {
                        return true;
                    }
                    else // error lors du traitement du fichier DGME
                    {
                        return false;
                    }
                }
                else // Signature non valide
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

        }

        public void initAC(string dn)
        {
            certAC = getACEmetteurFromDN(dn);
        }


        /// <summary>
        /// X509Certificate.Equals compares issuer name and serial number, not the full certificate
        /// bytes. A certificate matched by two elements, for instance one listed under two
        /// services, gives null just as no match does.
        /// </summary>
        public RGSACElement isPublicKeySignRGS(System.Security.Cryptography.X509Certificates.X509Certificate2 cert, List<RGSACElement> listElements)
        {
            if (listElements != null)
            {


                var queryelement = from element in listElements
                                   where element.getElementCertificate().Equals(cert)
                                   select element;


                int count = queryelement.Count();
                if (count == 1)
                {
                    return queryelement.ElementAt(0);
                }
                else
                    return null;
            }
            else
                return null;
        }



        /// <summary>
        /// Returns true at the first matching element. listElements must not be null, since foreach
        /// is used on it directly.
        /// </summary>
        public bool isPublicKeyFiltreSignRGS(System.Security.Cryptography.X509Certificates.X509Certificate2 cert, List<RGSACElement> listElements)
        {
            foreach (RGSACElement el in listElements)
            {
                if (cert.Equals(el.getElementCertificate()))
                {
                    return true;
                }
            }
            return false;
        }


        private bool isDgmeXmlTrustWorthy(ref XmlDocument xmldoc)
        {
            if (xmldoc == null || xmldoc.DocumentElement == null || this.certAC == null)
            {
                return false;
            }

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmldoc.NameTable);
            nsmgr.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
            // Only ds:Signature elements that are direct children of the root count. A signature
            // nested deeper, or a second one, makes the check fail.
            XmlNodeList nodeListSignature = xmldoc.DocumentElement.SelectNodes("ds:Signature", nsmgr);
            if (nodeListSignature == null || nodeListSignature.Count != 1)
            {
                return false;
            }

            try
            {
                SignedXml signedXml = new SignedXml(xmldoc);
                signedXml.LoadXml((XmlElement)nodeListSignature[0]);
                string idListe = xmldoc.DocumentElement.GetAttribute("Id");
                // Passing true skips chain building and checks only the signature value against
                // certAC's key. The reference test requires the signature to cover the root: the
                // URI must be empty (the whole document) or "#" plus the root's Id attribute. For
                // example, Id="TL1" needs a reference "#TL1".
                return signedXml.CheckSignature(this.certAC, true) && signedXml.SignedInfo.References.Cast<Reference>()
                    .Any(reference => reference.Uri == "" || reference.Uri == "#" + idListe);
            }
            catch (CryptographicException)
            {
                // Other exception types are not caught here and reach the caller of initRGS.
                return false;
            }
        }

        private X509Certificate2 getACEmetteurFromDN(string dn)
        {
            // Giving only a StoreName opens the current user's store.
            X509Store store = new X509Store(StoreName.CertificateAuthority);
            store.Open(OpenFlags.ReadOnly);
            // The certificates are copied into a new collection before the store closes, so they
            // can still be read afterwards.
            X509Certificate2Collection cf = new X509Certificate2Collection(store.Certificates); // Mono vide store.Certificates à la fermeture du magasin
            store.Close();

            X509Certificate2Enumerator litcertif = cf.GetEnumerator();
            while (litcertif.MoveNext())
            {
                X509Certificate2 cert = litcertif.Current;
                // An ordinal comparison of the whole subject string. The first match wins, and a
                // DN written with different spacing or component order matches nothing.
                if (dn.Equals(cert.Subject))
                {
                    return(cert);
                }
            }
            return null;  //AC pas installe dans le magasin 
        }



        private bool traiterFichierDGME(ref XmlDocument xmlDoc)
        {

            // The tsl prefix exists only in this manager, so every XPath query below must use it.
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(this.nt);
            nsmgr.AddNamespace("tsl", "http://uri.etsi.org/02231/v2#");

            XmlNodeList nodeListProvider = xmlDoc.SelectNodes("//tsl:TrustServiceProvider", nsmgr);
            if (nodeListProvider == null)
            {
                return false;
            }
            else  // Fichier global trouve
            {
                // A fresh RGSObject replaces the previous one before any provider is read. If
                // reading stops midway, getObject returns a partly filled object.
                this.obj = new RGSObject();
                RGSACProvider provider;
                RGSACElement elem;
                foreach (XmlNode node in nodeListProvider)
                {
                    XmlNode subNode = node.SelectSingleNode("tsl:TSPInformation", nsmgr);

                    // recup info nom AC
                    XmlNode nomAC_Noeud = subNode.SelectSingleNode("tsl:TSPName", nsmgr);
                    // The provider name is the text of TSPName's first child node.
                    provider = new RGSACProvider(nomAC_Noeud.FirstChild.InnerText);

                    // recup sous info pour les AC (Auth/Sign)
                    XmlNode nodeTSPService = node.SelectSingleNode("tsl:TSPServices", nsmgr);
                    XmlNodeList listTSP = nodeTSPService.SelectNodes("tsl:TSPService", nsmgr);

                    foreach (XmlNode nodeTSP in listTSP)
                    {
                        XmlNode nodeinfo = nodeTSP.SelectSingleNode("tsl:ServiceInformation", nsmgr);
                        XmlNode nodeNom = nodeinfo.SelectSingleNode("tsl:ServiceName", nsmgr);
                        // Base64 DER text of the service certificate, which RGSACElement decodes.
                        // A missing node along this path raises NullReferenceException, which
                        // nothing here catches.
                        XmlNode nodeNomCertif = nodeinfo.SelectSingleNode("tsl:ServiceDigitalIdentity", nsmgr).SelectSingleNode("tsl:DigitalId", nsmgr).SelectSingleNode("tsl:X509Certificate", nsmgr);
                        XmlNode nodeStatus = nodeinfo.SelectSingleNode("tsl:ServiceStatus", nsmgr);
                        // A service without a definition URI is given an empty string, which
                        // yields an element with 0 stars and no roles.
                        XmlNode nodeURL = nodeinfo.SelectSingleNode("tsl:SchemeServiceDefinitionURI/tsl:URI", nsmgr);


                        //on recupere le noeud courant pour les Ac
                        elem = new RGSACElement(nodeNom.FirstChild.InnerText, nodeURL == null ? "" : nodeURL.InnerText, nodeNomCertif.FirstChild.InnerText);
                        provider.addRGSElement(elem);
                    }
                    this.obj.addRGSACProvider(provider);
                }

                return true;
            }


        }

    }
}
