using System.Security.Cryptography.Xml;
using System.Xml;

namespace FastActiveX
{
    /// <summary>
    /// Extends the class SignedXml, allows to find a tag through the namespace xmlns:xad=http://uri.etsi.org/01903/v1.2.2#
    /// </summary>
    public sealed class XadesXml : SignedXml
    {
        public const string XadesNamespaceUri = "http://uri.etsi.org/01903/v1.2.2#";

        public XadesXml(XmlDocument doc) : base(doc) { }

        /// <summary>
        /// Parse le XML à signer à la recherche d'un tag à deux conditions:
        ///     - Id=Idvalue du signedproperties dans la signature XML
        ///     - Namespace xmlns:xad=http://uri.etsi.org/01903/v1.2.2#  
        /// </summary>
        /// <param name="document">XmlDocument: document XML à signer</param>
        /// <param name="idValue">string: valeur de l'Id du parametre objectID du signedproperties dans la signature XML dans la signature XML</param>
        /// <returns>XmlElement: le tag passant les deux conditions</returns>
        public override XmlElement GetIdElement(XmlDocument document, string idValue)
        {
            XmlElement selectedIdElement = base.GetIdElement(document, idValue);
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(document.NameTable);
            nsmgr.AddNamespace("xad", XadesNamespaceUri);

            // Note that an Xml Id Attribute is checked before the xmlns:xad='http://uri.etsi.org/01903/v1.2.2#'
            if (selectedIdElement == null)
            {
                foreach (DataObject dataObject in Signature.ObjectList)
                {
                    foreach (XmlNode node in dataObject.Data)
                    {
                        foreach (XmlElement selectedNodeXades in node.SelectNodes("//xad:SignedProperties", nsmgr))
                        {
                            if (selectedNodeXades.GetAttribute("Id") == idValue)
                                return selectedNodeXades;
                        }
                    }
                }
            }
            return selectedIdElement;
        }

    }
}
