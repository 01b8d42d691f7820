// Stand-in for MSXML 6's COM class DOMDocument60, which does not exist outside Windows:
// only the members the code calls, doing the work on System.Xml's XmlDocument.
using System.Xml;

namespace MSXML2
{
    public class DOMDocument60
    {
        private XmlDocument document = new XmlDocument();

        public bool preserveWhiteSpace { get; set; }

        public bool async { get; set; }

        /// <summary>Charge le XML donné; false quand il est mal formé, comme MSXML (le document est alors vide).</summary>
        public bool loadXML(string bstrXML)
        {
            document = new XmlDocument { PreserveWhitespace = preserveWhiteSpace };
            try
            {
                document.LoadXml(bstrXML);
                return true;
            }
            catch (XmlException)
            {
                document = new XmlDocument();
                return false;
            }
        }

        public string xml
        {
            get { return document.OuterXml; }
        }
    }
}
