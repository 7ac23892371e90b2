/*
 * Shared helpers for building XML documents, writing typed values into child elements and reading
 * them back. The writers store booleans as True or False, dates with millisecond precision and
 * byte arrays as Base64. The matching GetSubNode readers parse those forms and return false, 0,
 * DateTime.MinValue or null when the child is missing. There are both XmlDocument and XDocument
 * variants, each with its own byte conversion.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using System.IO;

namespace Foresight.Service
{
    public static class XmlHelper
    {
        private const string FALSE = "False";
        private const string YES = "Yes";
        private const string TRUE = "True";
        private const string ONE = "1";

        public static XmlDocument CreateXmlDocument()
        {
            return CreateXmlDocument("root");
        }

        public static XDocument CreateXDocument()
        {
            return new XDocument(new XDeclaration("1.0", "utf-8", "yes"), new XElement("root"));
        }

        public static XDocument CreateXDocument(string rootnodename)
        {
            return new XDocument(new XDeclaration("1.0", "utf-8", "yes"), new XElement(rootnodename));
        }

        public static byte[] XmlToArray(XDocument doc)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // DisableFormatting writes the XML without added indentation or line breaks.
                doc.Save(ms, SaveOptions.DisableFormatting);
                return ms.ToArray();
            }
        }
        public static XDocument BinaryToXml(byte[] buffer)
        {
            using (MemoryStream ms = new MemoryStream(buffer, false))
            {
                return XDocument.Load(ms);
            }

        }

        public static XmlDocument CreateXmlDocument(string rootnodename)
        {
            // The root name is inserted into the markup text as it is, so a name that is not a
            // valid XML name makes LoadXml throw XmlException.
            var xml = string.Format("<?xml version=\"1.0\" encoding=\"utf-8\" ?><{0}></{0}>", rootnodename);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc;
        }

        public static byte[] ToBuffer(XmlDocument doc)
        {
            using (MemoryStream ms = new MemoryStream())
            {

                // Save(Stream) follows the encoding in the document's declaration, which is utf-8
                // for documents made here.
                doc.Save(ms);
                ms.Flush();
                return ms.ToArray();
            }
        }

        public static XmlDocument FromBuffer(byte[] buffer)
        {
            using (MemoryStream ms = new MemoryStream(buffer, false))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(ms);
                return doc;
            }
        }


        /// <summary>
        /// Yes and True match ignoring case, while 1 must match exactly. So "TRUE" and "yes" are
        /// true, while "0", "no", " 1" and null are false.
        /// </summary>
        public static bool IsTrue(string s)
        {
            return string.Compare(s, YES, true) == 0 ||
                string.Compare(s, TRUE, true) == 0 ||
                string.Compare(s, ONE) == 0;
        }

        /// <summary>
        /// Blank text leaves the element empty rather than holding whitespace, so
        /// GetSubNodeInnerText later returns an empty string for it.
        /// </summary>
        public static XmlNode AppendChildNode(XmlNode parent, string nodename, string innertext)
        {
            XmlNode node = parent.OwnerDocument.CreateNode(XmlNodeType.Element, nodename, string.Empty);
            if ((string.IsNullOrWhiteSpace(innertext) == false))
                node.InnerText = innertext;
            parent.AppendChild(node);

            return node;
        }

        public static XmlNode AppendChildNode(XmlNode parent, string nodename, IEnumerable<KeyValuePair<string, string>> attributes)
        {
            XmlNode node = parent.OwnerDocument.CreateNode(XmlNodeType.Element, nodename, string.Empty);
            // The node is appended before its attributes are added. A null attributes sequence
            // therefore throws after the node is already in the tree.
            parent.AppendChild(node);
            foreach (var item in attributes)
            {
                XmlAttribute attr = parent.OwnerDocument.CreateAttribute(item.Key);
                attr.Value = item.Value;
                node.Attributes.Append(attr);
            }

            return node;
        }

        public static XmlNode AppendChildNode(XmlNode parent, string nodename, DateTime dt)
        {
            // No time zone or offset is written, and GetSubNodeDatetime parses the text with
            // Convert.ToDateTime.
            return AppendChildNode(parent, nodename, dt.ToString("yyyy-MM-dd HH:mm:ss.fff"));
        }

        public static XmlNode AppendChildNode(XmlNode parent, string nodename, bool b)
        {
            return AppendChildNode(parent, nodename, b ? TRUE : FALSE);
        }

        /// <summary>
        /// Null and empty arrays both produce an empty element. For example, {1, 2, 3} is written
        /// as AQID.
        /// </summary>
        public static XmlNode AppendChildNode(XmlNode parent, string nodename, byte[] buffer)
        {
            if (buffer != null)
            {
                string s = Convert.ToBase64String(buffer);
                return AppendChildNode(parent, nodename, s);
            }
            else
            {
                return AppendChildNode(parent, nodename, string.Empty);
            }

        }

        public static string GetSubNodeInnerText(XmlNode parentnode, string nodename)
        {
            var node = parentnode.SelectSingleNode(nodename);
            if (node != null)
                return node.InnerText;

            return null;
        }

        public static bool GetSubNodeBoolean(XmlNode parentnode, string nodename)
        {
            var node = parentnode.SelectSingleNode(nodename);
            if (node == null)
                return false;

            return IsTrue(node.InnerText);
        }

        /// <summary>
        /// An empty element throws FormatException, because its InnerText is then an empty string.
        /// Non-numeric or out-of-range text throws too.
        /// </summary>
        public static int GetSubNodeInteger(XmlNode parentnode, string nodename)
        {
            var node = parentnode.SelectSingleNode(nodename);
            if (node == null)
                return 0;

            return Convert.ToInt32(node.InnerText);

        }

        public static DateTime GetSubNodeDatetime(XmlNode parentnode, string nodename)
        {
            var node = parentnode.SelectSingleNode(nodename);
            if (node == null)
                return DateTime.MinValue;

            // Parsing follows the current culture's rules.
            return Convert.ToDateTime(node.InnerText);
        }

        /// <summary>
        /// Blank text is treated the same as a missing element, so an empty array written by
        /// AppendChildNode reads back as null rather than as an empty array.
        /// </summary>
        public static byte[] GetSubNodeBuffer(XmlNode parentnode, string nodename)
        {
            var node = parentnode.SelectSingleNode(nodename);
            if (node == null)
                return null;

            var s = node.InnerText;
            if (string.IsNullOrWhiteSpace(s))
                return null;

            return Convert.FromBase64String(s);
        }
    }
}
