// Stand-in for the XML path parser script the client program shipped (XmlParser, XMLNode,
// XMLNodeList). A small working replacement over System.Xml with only the members this code calls.
// A node is a Hashtable: "@name" holds an attribute, a child tag name holds the XMLNodeList of
// those children. Paths alternate tag and index and may end in an attribute: "root>0>item>1>@id".
using System;
using System.Collections;
using System.IO;
using System.Xml;

namespace calrivio
{
    public class XMLNodeList : ArrayList
    {
    }

    public class XMLNode : Hashtable
    {
        private object Find(string path)
        {
            object current = this;
            foreach (string part in path.Split('>'))
            {
                XMLNode node = current as XMLNode;
                XMLNodeList list = current as XMLNodeList;
                int index;
                if (node != null)
                {
                    current = node[part];
                }
                else if (list != null && int.TryParse(part, out index) && index >= 0 && index < list.Count)
                {
                    current = list[index];
                }
                else
                {
                    return null;
                }
            }
            return current;
        }

        public XMLNodeList GetNodeList(string path)
        {
            return Find(path) as XMLNodeList;
        }

        public bool GetXmlChildAttributeString(string path, ref string value)
        {
            string found = Find(path) as string;
            if (found == null)
            {
                return false;
            }
            value = found;
            return true;
        }

        public bool GetXmlChildAttributeInt(string path, ref int value)
        {
            string found = Find(path) as string;
            int parsed;
            if (found == null || !int.TryParse(found.Trim(), out parsed))
            {
                return false;
            }
            value = parsed;
            return true;
        }
    }

    public class XmlParser
    {
        /// <summary>
        /// Takes XML text, or the path of an XML file. Returns a document node keyed by the root
        /// tag, or null when the text is not XML.
        /// </summary>
        public XMLNode Parse(string content)
        {
            try
            {
                if (File.Exists(content))
                {
                    content = File.ReadAllText(content);
                }
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(content);
                XMLNode root = new XMLNode();
                Add(root, doc.DocumentElement);
                return root;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void Add(XMLNode parent, XmlElement element)
        {
            XMLNode node = new XMLNode();
            foreach (XmlAttribute attr in element.Attributes)
            {
                node["@" + attr.Name] = attr.Value;
            }
            foreach (XmlNode child in element.ChildNodes)
            {
                if (child is XmlElement)
                {
                    Add(node, (XmlElement)child);
                }
            }
            XMLNodeList list = parent[element.Name] as XMLNodeList;
            if (list == null)
            {
                list = new XMLNodeList();
                parent[element.Name] = list;
            }
            list.Add(node);
        }
    }
}
