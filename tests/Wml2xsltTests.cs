/*
 * Tests that Wml2xslt turns a WordprocessingML template into an XSLT stylesheet that reproduces
 * the template's layout from XML data. Each case wraps body markup in a template and converts it
 * to XSLT. The XSLT is compiled and run over a fixed two-record document, and the output is
 * reduced to plain text for comparison. Another case pins the error raised when the template holds
 * no elements of the user namespace.
 */
namespace Tests {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Xml;
    using System.Xml.Xsl;
    using VELLATRO.xslt;
    using Xunit;

    public class Wml2xsltTests {
        /// <summary>
        /// The WordprocessingML namespace is used both in the generated template and in Layout's
        /// XPath prefix, so both must match.
        /// </summary>
        private const string W = "http://schemas.microsoft.com/office/word/2003/wordml";

        /// <summary>
        /// The ns0 prefix is bound to urn:hr, the same namespace the tests pass to GetXslt, so ns0
        /// elements count as custom markup. The body always ends with an empty sectPr.
        /// </summary>
        private static string Template(string body) {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                   "<?mso-application progid=\"Word.Document\"?>" +
                   "<w:wordDocument xmlns:w=\"" + W + "\" xmlns:o=\"urn:schemas-microsoft-com:office:office\"" +
                   " xmlns:ns0=\"urn:hr\"><w:docPr/><w:body>" + body + "<w:sectPr/></w:body></w:wordDocument>";
        }

        // the same calls as VELLATROEngine.GetXslt
        private static string GetXslt(string wml, string ns) {
            StringBuilder sb = new StringBuilder();
            XmlWriter wr = XmlWriter.Create(sb);
            XmlReader reader = XmlReader.Create(new StringReader(wml));
            new Wml2xslt().Execute(reader, wr, ns);
            return sb.ToString();
        }

        // The report's body as text: each paragraph, and each table as its rows of cells.
        private static string Layout(string report) {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(report);
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("w", W);
            List<string> parts = new List<string>();
            // The union returns nodes in document order. Paragraphs inside tables are excluded so
            // their text appears only once, through their cell.
            foreach (XmlNode n in doc.SelectNodes("//w:body//w:p[not(ancestor::w:tbl)] | //w:body//w:tbl", nsmgr)) {
                if (n.LocalName == "p") {
                    parts.Add(n.InnerText);
                    continue;
                }
                List<string> rows = new List<string>();
                foreach (XmlNode tr in n.SelectNodes(".//w:tr", nsmgr)) {
                    List<string> cells = new List<string>();
                    foreach (XmlNode tc in tr.SelectNodes("w:tc", nsmgr)) cells.Add(tc.InnerText);
                    // A row whose cells read Ann and cook becomes "Ann,cook". Rows are then joined
                    // with " / " and parts with " | ".
                    rows.Add(string.Join(",", cells));
                }
                parts.Add("table: " + string.Join(" / ", rows));
            }
            return string.Join(" | ", parts);
        }

        // What repeats is what the record's element encloses: the paragraph around which it is
        // tagged, the row inside the one table, or its inline content inside the one paragraph.
        [Theory]
        [InlineData("<w:p><w:r><w:t>Staff</w:t></w:r></w:p><ns0:Person><w:p><ns0:Name><w:r><w:t>N</w:t></w:r></ns0:Name>" +
                    "<w:r><w:t>: </w:t></w:r><ns0:Role><w:r><w:t>R</w:t></w:r></ns0:Role></w:p></ns0:Person>",
                    "Staff | Ann: cook | Bob: driver")]
        [InlineData("<w:tbl><w:tblPr/><w:tr><w:tc><w:p><w:r><w:t>NAME</w:t></w:r></w:p></w:tc><w:tc><w:p><w:r><w:t>ROLE</w:t></w:r></w:p></w:tc></w:tr>" +
                    "<ns0:Person><w:tr><w:tc><w:p><ns0:Name><w:r><w:t>N</w:t></w:r></ns0:Name></w:p></w:tc>" +
                    "<w:tc><w:p><ns0:Role><w:r><w:t>R</w:t></w:r></ns0:Role></w:p></w:tc></w:tr></ns0:Person></w:tbl>",
                    "table: NAME,ROLE / Ann,cook / Bob,driver")]
        [InlineData("<w:p><w:r><w:t>Team: </w:t></w:r><ns0:Person><ns0:Name><w:r><w:t>N</w:t></w:r></ns0:Name><w:r><w:t>; </w:t></w:r></ns0:Person></w:p>",
                    "Team: Ann; Bob; ")]
        public void RepeatsWhatTheRecordEncloses(string body, string expected) {
            // The body sits inside a Staff element to match the data's root. The data holds two
            // Person records, so the placeholders N and R should come out as Ann/cook and
            // Bob/driver, as in "Staff | Ann: cook | Bob: driver".
            string xslt = GetXslt(Template("<ns0:Staff>" + body + "</ns0:Staff>"), "urn:hr");

            XslCompiledTransform transform = new XslCompiledTransform();
            transform.Load(XmlReader.Create(new StringReader(xslt)));
            string data = "<Staff xmlns=\"urn:hr\"><Person><Name>Ann</Name><Role>cook</Role></Person>" +
                          "<Person><Name>Bob</Name><Role>driver</Role></Person></Staff>";
            StringWriter output = new StringWriter();
            // The null argument list passes no stylesheet parameters.
            transform.Transform(XmlReader.Create(new StringReader(data)), null, output);
            Assert.Equal(expected, Layout(output.ToString()));
        }

        [Fact]
        public void TemplateWithoutCustomMarkupThrows() {
            string wml = Template("<w:p><w:r><w:t>Just text</w:t></w:r></w:p>");
            // ThrowsAny accepts any exception type, so only the message is checked.
            Exception e = Assert.ThrowsAny<Exception>(() => GetXslt(wml, "urn:hr"));
            Assert.Equal("No custom XML markup found: the WordprocessingML template must hold XML elements of a user " +
                         "namespace (urn:hr) to generate an XSL transform.", e.Message);
        }
    }
}
