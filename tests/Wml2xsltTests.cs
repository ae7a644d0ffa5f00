namespace Tests {
    using System;
    using System.IO;
    using System.Text;
    using System.Xml;
    using System.Xml.Xsl;
    using VELLATRO.xslt;
    using Xunit;

    public class Wml2xsltTests {
        private const string W = "http://schemas.microsoft.com/office/word/2003/wordml";

        private static string Template(string body) {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                   "<?mso-application progid=\"Word.Document\"?>" +
                   "<w:wordDocument xmlns:w=\"" + W + "\" xmlns:o=\"urn:schemas-microsoft-com:office:office\"" +
                   " xmlns:ns0=\"urn:orders\"><w:docPr/><w:body>" + body + "<w:sectPr/></w:body></w:wordDocument>";
        }

        private static string Run(string text) {
            return "<w:r><w:t>" + text + "</w:t></w:r>";
        }

        // the same calls as VELLATROEngine.GetXslt
        private static string GetXslt(string wml, string ns) {
            StringBuilder sb = new StringBuilder();
            XmlWriter wr = XmlWriter.Create(sb);
            XmlReader reader = XmlReader.Create(new StringReader(wml));
            new Wml2xslt().Execute(reader, wr, ns);
            return sb.ToString();
        }

        [Fact]
        public void ConvertsTemplateAndLaysOutEveryRecord() {
            string wml = Template("<ns0:Orders><w:p>" + Run("Orders") + "</w:p><w:p><ns0:Order>" + Run("Order ") +
                                  "<ns0:Id>" + Run("1") + "</ns0:Id>" + Run(": ") +
                                  "<ns0:Customer>" + Run("Ann") + "</ns0:Customer></ns0:Order></w:p></ns0:Orders>");
            string xslt = GetXslt(wml, "urn:orders");

            XslCompiledTransform transform = new XslCompiledTransform();
            transform.Load(XmlReader.Create(new StringReader(xslt)));
            string data = "<Orders xmlns=\"urn:orders\">" +
                          "<Order><Id>1</Id><Customer>Ann</Customer></Order>" +
                          "<Order><Id>2</Id><Customer>Bob</Customer></Order>" +
                          "<Order><Id>3</Id><Customer>Cid</Customer></Order></Orders>";
            StringWriter output = new StringWriter();
            transform.Transform(XmlReader.Create(new StringReader(data)), null, output);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(output.ToString());
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("w", W);
            Assert.Equal("wordDocument", doc.DocumentElement.LocalName);
            XmlNodeList paras = doc.SelectNodes("/w:wordDocument/w:body//w:p", nsmgr);
            string[] texts = new string[paras.Count];
            for (int i = 0; i < paras.Count; i++) {
                texts[i] = "";
                foreach (XmlNode t in paras[i].SelectNodes(".//w:t", nsmgr)) {
                    texts[i] += t.InnerText;
                }
            }
            Assert.Equal(new[] { "Orders", "Order 1: Ann", "Order 2: Bob", "Order 3: Cid" }, texts);
        }

        [Fact]
        public void TemplateWithoutCustomMarkupThrows() {
            string wml = Template("<w:p>" + Run("Just text") + "</w:p>");
            Exception e = Assert.ThrowsAny<Exception>(() => GetXslt(wml, "urn:orders"));
            Assert.False(string.IsNullOrEmpty(e.Message));
        }
    }
}
