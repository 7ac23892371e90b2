/*
 * Checks the XmlHelper and ForesightServiceClientBase conversions without any back end. Each fact
 * builds its input in memory, writes it out through one helper and reads it back through another.
 * The sub-node readers are checked on three cases, missing, empty and filled, because they answer
 * each case differently.
 */
using System;
using System.Xml;
using System.Xml.Linq;
using Xunit;

namespace Foresight.Service.Tests
{
    public class HelperTests
    {
        [Fact]
        public void IsTrueAcceptsYesTrueAndOneOnly()
        {
            // The match ignores case, as "TRUE" passes, but no other spelling of true is accepted.
            Assert.True(XmlHelper.IsTrue("yes"));
            Assert.True(XmlHelper.IsTrue("TRUE"));
            Assert.True(XmlHelper.IsTrue("1"));
            Assert.False(XmlHelper.IsTrue("0"));
            Assert.False(XmlHelper.IsTrue("no"));
            // The text is not trimmed, so a leading space turns "1" into false.
            Assert.False(XmlHelper.IsTrue(" 1"));
            // A null value reads as false instead of throwing.
            Assert.False(XmlHelper.IsTrue(null));
        }

        [Fact]
        public void SubNodeReadersTellMissingEmptyAndFilledApart()
        {
            // The document comes with a root element, so children can be appended to
            // DocumentElement straight away.
            XmlDocument doc = XmlHelper.CreateXmlDocument();
            XmlNode root = doc.DocumentElement;
            XmlHelper.AppendChildNode(root, "Empty", string.Empty);
            XmlHelper.AppendChildNode(root, "Text", "abc");
            XmlHelper.AppendChildNode(root, "Flag", "Yes");
            XmlHelper.AppendChildNode(root, "Number", "42");
            XmlHelper.AppendChildNode(root, "Time", "2020-03-05 14:07:09.042");
            // "AQID" is the Base64 form of the bytes 1, 2, 3 that the Data assertion expects back.
            XmlHelper.AppendChildNode(root, "Data", "AQID");

            // A missing node gives null while an empty one gives the empty string, so callers can
            // tell the two apart by the text reader alone.
            Assert.Null(XmlHelper.GetSubNodeInnerText(root, "Missing"));
            Assert.Equal(string.Empty, XmlHelper.GetSubNodeInnerText(root, "Empty"));
            Assert.Equal("abc", XmlHelper.GetSubNodeInnerText(root, "Text"));

            // Both missing and empty nodes read as false, since neither passes IsTrue.
            Assert.False(XmlHelper.GetSubNodeBoolean(root, "Missing"));
            Assert.False(XmlHelper.GetSubNodeBoolean(root, "Empty"));
            Assert.True(XmlHelper.GetSubNodeBoolean(root, "Flag"));

            // A missing number defaults to 0, but an empty node is still parsed and fails with
            // FormatException. A missing element is therefore the only way to mean "no value".
            Assert.Equal(0, XmlHelper.GetSubNodeInteger(root, "Missing"));
            Assert.Throws<FormatException>(() => XmlHelper.GetSubNodeInteger(root, "Empty"));
            Assert.Equal(42, XmlHelper.GetSubNodeInteger(root, "Number"));

            // Dates follow the same rule as integers: DateTime.MinValue when missing,
            // FormatException when empty. The Time text carries milliseconds, which come back as
            // 42.
            Assert.Equal(DateTime.MinValue, XmlHelper.GetSubNodeDatetime(root, "Missing"));
            Assert.Throws<FormatException>(() => XmlHelper.GetSubNodeDatetime(root, "Empty"));
            Assert.Equal(new DateTime(2020, 3, 5, 14, 7, 9, 42), XmlHelper.GetSubNodeDatetime(root, "Time"));

            Assert.Null(XmlHelper.GetSubNodeBuffer(root, "Missing"));
            // Unlike text, an empty buffer node reads as null, the same as a missing one.
            Assert.Null(XmlHelper.GetSubNodeBuffer(root, "Empty"));
            Assert.Equal(new byte[] { 1, 2, 3 }, XmlHelper.GetSubNodeBuffer(root, "Data"));
        }

        [Fact]
        public void TypedAppendChildNodeOverloadsReadBack()
        {
            XmlDocument doc = XmlHelper.CreateXmlDocument();
            XmlNode root = doc.DocumentElement;
            DateTime time = new DateTime(2021, 12, 31, 23, 59, 58, 123);
            // The typed overloads must write text that the matching readers parse. Booleans, for
            // example, must be written in a form IsTrue accepts.
            XmlHelper.AppendChildNode(root, "Yes", true);
            XmlHelper.AppendChildNode(root, "No", false);
            // The time has 123 milliseconds, so the written form must keep milliseconds for the
            // equality to hold.
            XmlHelper.AppendChildNode(root, "Time", time);
            XmlHelper.AppendChildNode(root, "Data", new byte[] { 0, 255, 7 });
            // A null array is written in a form that GetSubNodeBuffer reads back as null.
            XmlHelper.AppendChildNode(root, "Null", (byte[])null);

            Assert.True(XmlHelper.GetSubNodeBoolean(root, "Yes"));
            Assert.False(XmlHelper.GetSubNodeBoolean(root, "No"));
            Assert.Equal(time, XmlHelper.GetSubNodeDatetime(root, "Time"));
            Assert.Equal(new byte[] { 0, 255, 7 }, XmlHelper.GetSubNodeBuffer(root, "Data"));
            Assert.Null(XmlHelper.GetSubNodeBuffer(root, "Null"));
        }

        [Fact]
        public void DocumentsRoundTripThroughBytes()
        {
            XmlDocument doc = XmlHelper.CreateXmlDocument();
            // The name uses non-ASCII characters so that a wrong encoding on the way to bytes and
            // back would change the text.
            XmlHelper.AppendChildNode(doc.DocumentElement, "Name", "ª «é");

            Assert.Equal("ª «é", XmlHelper.FromBuffer(XmlHelper.ToBuffer(doc)).DocumentElement.SelectSingleNode("Name").InnerText);
            // The base class writes a byte order mark first; the reader must still load it.
            Assert.Equal("ª «é", XmlHelper.FromBuffer(ForesightServiceClientBase.ToBuffer(doc)).DocumentElement.SelectSingleNode("Name").InnerText);

            // The LINQ to XML pair is checked separately: the root name and an element's non-ASCII
            // value must both survive XmlToArray and BinaryToXml.
            XDocument xdoc = XmlHelper.CreateXDocument("items");
            xdoc.Root.Add(new XElement("Item", "ª"));
            XDocument back = XmlHelper.BinaryToXml(XmlHelper.XmlToArray(xdoc));
            Assert.Equal("items", back.Root.Name.LocalName);
            Assert.Equal("ª", back.Root.Element("Item").Value);
        }

        [Fact]
        public void Base64PassesBlankThroughAndRoundTripsText()
        {
            // Null, empty and whitespace-only strings pass through both directions unchanged
            // instead of being encoded.
            Assert.Null(ForesightServiceClientBase.ToBase64String(null));
            Assert.Equal(string.Empty, ForesightServiceClientBase.ToBase64String(string.Empty));
            Assert.Equal("  ", ForesightServiceClientBase.ToBase64String("  "));
            Assert.Equal("  ", ForesightServiceClientBase.FromBase64String("  "));

            // Non-ASCII text must round-trip, and the encoded form must differ from the input.
            string encoded = ForesightServiceClientBase.ToBase64String("héllo ª");
            Assert.NotEqual("héllo ª", encoded);
            Assert.Equal("héllo ª", ForesightServiceClientBase.FromBase64String(encoded));
            // Text that is not valid Base64 makes decoding throw FormatException.
            Assert.Throws<FormatException>(() => ForesightServiceClientBase.FromBase64String("not base64!"));
        }
    }
}
