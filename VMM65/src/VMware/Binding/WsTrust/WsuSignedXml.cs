/*
 * Extends XML signature handling so that a reference can also find its target through a wsu:Id
 * attribute in the WS-Security utility namespace, when the standard Id lookup finds nothing.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace VMware.Binding.WsTrust
{
    internal class WsuSignedXml : SignedXml
    {
        private const String WsuNamespace = @"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";

        public WsuSignedXml(XmlDocument xml) : base(xml)
        {
        }

        public WsuSignedXml(XmlElement xmlElement) : base(xmlElement)
        {
        }

        public override XmlElement GetIdElement(XmlDocument document, string idValue)
        {
            XmlElement element = base.GetIdElement(document, idValue);

            // The fallback runs only when the value has no double quote, because the value is
            // placed between quotes in the XPath.
            if (element == null && (idValue == null || idValue.IndexOf('"') < 0))
            {
                XmlNamespaceManager namespaceManager = new XmlNamespaceManager(document.NameTable);
                namespaceManager.AddNamespace("wsu", WsuNamespace);
                string xPath = String.Format("//*[@wsu:Id=\"{0}\"]", idValue);

                // Takes the first match in document order, and a node that is not an element
                // becomes null.
                element = document.SelectSingleNode(xPath, namespaceManager) as XmlElement;
            }

            return element;
        }
    }
}
