/*
 * Checks XMLNode path queries on one small document read in four ways: by file name under the work
 * folder, by path without extension, by full path, and from text. A path alternates element names
 * and zero-based indexes separated by '>', and may end in an @attribute. The second test shows
 * that misses give a null list, or false with the ref value left as it was.
 */
using System.IO;
using Xunit;

namespace calrivio.Tests.Core
{
    public class XmlTests
    {
        private const string Text =
            "<root><project name=\"main\"><remote_version url=\"http://127.0.0.1/v.xml\"/>" +
            "<local_version ver=\"12\"/></project><project name=\"second\"/></root>";

        [Fact]
        public void ReadersFromFileAndTextAnswerPathQueries()
        {
            TestEnv.Init();
            string file = Path.Combine(Api.GetWorkDir(), "xml_test.xml");
            File.WriteAllText(file, Text);

            XMLNode[] readers =
            {
                Api.GetXmlReader("xml_test.xml"),
                Api.GetXmlReaderByPath(file.Substring(0, file.Length - 4)),
                Api.GetXmlReaderByPathEx(file),
                Api.GetXmlReaderByData(Text),
            };
            foreach (XMLNode xn in readers)
            {
                Assert.NotNull(xn);
                // Two project elements sit under the first root.
                Assert.Equal(2, xn.GetNodeList("root>0>project").Count);
                string url = "";
                Assert.True(xn.GetXmlChildAttributeString("root>0>project>0>remote_version>0>@url", ref url));
                Assert.Equal("http://127.0.0.1/v.xml", url);
                int ver = 0;
                Assert.True(xn.GetXmlChildAttributeInt("root>0>project>0>local_version>0>@ver", ref ver));
                Assert.Equal(12, ver);
                string name = "";
                Assert.True(xn.GetXmlChildAttributeString("root>0>project>1>@name", ref name));
                Assert.Equal("second", name);
            }
        }

        [Fact]
        public void MissingPathsAndFilesAnswerFalseOrNull()
        {
            TestEnv.Init();
            XMLNode xn = Api.GetXmlReaderByData(Text);
            Assert.Null(xn.GetNodeList("root>0>nothing"));
            // An index past the single root gives null, just as a missing name does.
            Assert.Null(xn.GetNodeList("root>5>project"));
            string s = "kept";
            Assert.False(xn.GetXmlChildAttributeString("root>0>project>1>remote_version>0>@url", ref s));
            Assert.Equal("kept", s);
            int n = 4;
            // The name attribute "main" is not a number, so the int read fails.
            Assert.False(xn.GetXmlChildAttributeInt("root>0>project>0>@name", ref n));
            Assert.Equal(4, n);

            Assert.Null(Api.GetXmlReader("no_such_file.xml"));
            Assert.Null(Api.GetXmlReaderByPath(Path.Combine(Api.GetWorkDir(), "no_such_file")));
            // Text that does not parse gives null instead of throwing.
            Assert.Null(Api.GetXmlReaderByData("not xml"));
        }
    }
}
