/*
 * Builds an XmlObject with a repeated attribute, a child and text, writes it out with
 * ToString(false) and parses it back. The test then checks that the later attribute value wins,
 * the text and child content survive, and a path lookup from the root name finds the child with
 * its parent set.
 */
using AbstractTcpLib;
using Xunit;

namespace AbstractTcpLib.Tests
{
    public class XmlObjectTests
    {
        [Fact]
        public void RoundTripsThroughText()
        {
            XmlObject xml = new XmlObject("ATcpLib");
            xml.AddAttribute("status", "false");
            xml.AddAttribute("status", "true");
            XmlObject child = xml.CreateChildElement("finalPsk");
            child.AddTextContent("secret");
            xml.AddTextContent("alpha\\sub");

            XmlObject parsed = XmlParser.Parse(xml.ToString(false))[0];

            string text = "";
            XmlObject found = null;
            Assert.Equal("true", parsed.GetAttribute("", "status"));
            Assert.True(parsed.GetTextContent("", ref text));
            Assert.Equal("alpha\\sub", text);
            // The path begins with the root element's own name and then the child's name.
            Assert.True(parsed.GetXmlObject("ATcpLib/finalPsk", ref found));
            Assert.Same(parsed, found.parent);
            Assert.Equal("secret", found.content[0].Value);
        }
    }
}
