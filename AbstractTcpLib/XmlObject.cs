/*
 * Holds xml elements as trees of XmlObject and converts them to and from text. CreateChildElement,
 * AddTextContent and AddAttribute build a tree whose content list keeps text and child elements in
 * document order, and each child links back to its parent. GetXmlObject resolves slash paths, and
 * the attribute and text getters all read through it. ToString writes the tree through an
 * XmlWriter. XmlParser.Parse rebuilds trees from text, using the parent links to climb back up at
 * each end tag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace AbstractTcpLib
{
    /// <summary>
    /// Tags each content item: Element items hold an XmlObject, Text items hold a string.
    /// </summary>
    public enum XmlObjectType
    {
        Element,
        Text,
    }

    /// <summary>
    /// An xml element: a name, attributes, and an ordered list of text items and child elements.
    /// Every AbstractTcpLib protocol message is an XmlObject named "ATcpLib".
    /// </summary>
    [Serializable]
    public class XmlObject
    {
        public string Name { get; set; }
        /// <summary>
        /// Null for a root; CreateChildElement sets it. Parse follows it upward when an element
        /// closes.
        /// </summary>
        public XmlObject parent = null;
        /// <summary>
        /// Text and child elements interleaved in the order they were added, which is the order
        /// Write emits them.
        /// </summary>
        public List<KeyValuePair<XmlObjectType, object>> content = new List<KeyValuePair<XmlObjectType, object>>();
        /// <summary>
        /// One value per attribute name; adding a name again replaces its value.
        /// </summary>
        private Dictionary<string, string> attributes = new Dictionary<string, string>();

        public XmlObject(string name)
        {
            Name = name;
        }

        public void AddAttribute(string name, string value)
        {
            attributes[name] = value;
        }

        /// <summary>
        /// Returns the attribute's value on the element at path, or "" when either is absent.
        /// </summary>
        public string GetAttribute(string path, string name)
        {
            XmlObject xo = null;
            // An attribute explicitly set to "" and a missing attribute or path both give "".
            if (!GetXmlObject(path, ref xo) || !xo.attributes.TryGetValue(name, out string value))
                return "";
            return value;
        }

        /// <summary>
        /// Adds the attribute or replaces its value; the result is false only when the path matches
        /// no element.
        /// </summary>
        public Boolean EditAttribute(string path, string name, string value)
        {
            XmlObject xo = null;
            if (!GetXmlObject(path, ref xo))
                return false;
            xo.AddAttribute(name, value);
            return true;
        }

        public void AddTextContent(string text)
        {
            content.Add(new KeyValuePair<XmlObjectType, object>(XmlObjectType.Text, text));
        }

        /// <summary>
        /// Only the first text item of the element counts. For content [text "a", child, text "b"],
        /// text becomes "a"; text is left unchanged when there is none.
        /// </summary>
        public Boolean GetTextContent(string path, ref string text)
        {
            List<string> texts = new List<string>();
            if (!GetAllTextContent(path, ref texts) || texts.Count == 0)
                return false;
            text = texts[0];
            return true;
        }

        /// <summary>
        /// Collects only the element's own text items, not those of its descendants. It appends to
        /// the caller's list without clearing it.
        /// </summary>
        public Boolean GetAllTextContent(string path, ref List<string> texts)
        {
            XmlObject xo = null;
            if (!GetXmlObject(path, ref xo))
                return false;
            foreach (KeyValuePair<XmlObjectType, object> item in xo.content)
            {
                if (item.Key == XmlObjectType.Text)
                    texts.Add(Convert.ToString(item.Value));
            }
            return true;
        }

        public XmlObject CreateChildElement(string name)
        {
            XmlObject child = new XmlObject(name) { parent = this };
            content.Add(new KeyValuePair<XmlObjectType, object>(XmlObjectType.Element, child));
            return child;
        }

        /// <summary>
        /// Finds the element at path: "" is this element, "a/b" are child names, optionally led by this element's own name.
        /// xo is left as it is when nothing is found.
        /// </summary>
        public Boolean GetXmlObject(string path, ref XmlObject xo)
        {
            XmlObject current = this;
            // RemoveEmptyEntries makes "", "/" and "a//b" behave like "", "" and "a/b".
            string[] names = path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            // A leading name equal to this element's own Name is skipped. With Name "ATcpLib",
            // both "ATcpLib/a" and "a" select the child a. A loop that leaves current null ends
            // early.
            for (int i = (names.Length > 0 && names[0].Equals(Name)) ? 1 : 0; i < names.Length && current != null; i++)
            {
                XmlObject found = null;
                foreach (KeyValuePair<XmlObjectType, object> item in current.content)
                {
                    // Names are compared case-sensitively, and the first matching child wins when
                    // siblings share a name.
                    if (item.Key == XmlObjectType.Element && item.Value is XmlObject child && child.Name.Equals(names[i]))
                    {
                        found = child;
                        break;
                    }
                }
                current = found;
            }
            if (current == null)
                return false;
            xo = current;
            return true;
        }

        public string ToString(bool indent)
        {
            StringWriter text = new StringWriter();
            // The declaration is left out so the text is just the element. Entitize writes
            // carriage returns in text, and line breaks and tabs in attribute values, as character
            // entities, so a reader does not normalize them.
            using (XmlWriter writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true, Indent = indent, NewLineHandling = NewLineHandling.Entitize }))
            {
                // The writer must be disposed before the StringWriter is read, or buffered output
                // would be missing.
                Write(writer);
            }
            return text.ToString();
        }

        private void Write(XmlWriter writer)
        {
            // Attributes have to be written before any content, as XmlWriter requires.
            writer.WriteStartElement(Name);
            foreach (KeyValuePair<string, string> attribute in attributes)
                writer.WriteAttributeString(attribute.Key, attribute.Value);
            foreach (KeyValuePair<XmlObjectType, object> item in content)
            {
                // Elements are recognized by the value's type; any other item is written only if
                // it is tagged Text.
                if (item.Value is XmlObject child)
                    child.Write(writer);
                else if (item.Key == XmlObjectType.Text)
                    writer.WriteString(Convert.ToString(item.Value));
            }
            writer.WriteEndElement();
        }
    }

    public static class XmlParser
    {
        /// <summary>
        /// Reads xml text back into XmlObjects: one for each top-level element.
        /// </summary>
        public static List<XmlObject> Parse(string xml)
        {
            List<XmlObject> elements = new List<XmlObject>();
            XmlObject current = null;
            // Fragment conformance accepts several top-level elements and no declaration.
            using (XmlReader reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment }))
            {
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            // With no open element, the new element is a root and goes into the
                            // result list; otherwise it is added to the open element.
                            XmlObject element = (current == null) ? new XmlObject(reader.Name) : current.CreateChildElement(reader.Name);
                            if (current == null)
                                elements.Add(element);
                            // Read before moving onto the attributes, because IsEmptyElement
                            // describes only the element node itself.
                            bool empty = reader.IsEmptyElement;
                            while (reader.MoveToNextAttribute())
                                element.AddAttribute(reader.Name, reader.Value);
                            // An empty element like <a/> has no EndElement, so it is never made
                            // current; otherwise the next end tag would pop too far.
                            if (!empty)
                                current = element;
                            break;
                        case XmlNodeType.EndElement:
                            // Closing a root sets current back to null, so the next element starts
                            // a new root.
                            current = current.parent;
                            break;
                        case XmlNodeType.Text:
                        case XmlNodeType.CDATA:
                        case XmlNodeType.Whitespace:
                        case XmlNodeType.SignificantWhitespace:
                            // Whitespace is kept as text, so indented output parses back with
                            // extra whitespace text items. Text outside any element is dropped.
                            current?.AddTextContent(reader.Value);
                            break;
                    }
                }
            }
            return elements;
        }
    }
}
