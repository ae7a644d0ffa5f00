namespace VELLATRO.xslt {
    using System;
    using System.Xml;

    /// <summary>
    /// Turns a WordprocessingML (Word 2003 XML) template holding custom XML markup into an XSLT
    /// stylesheet that lays out data in that markup's namespace the way the template does.
    /// </summary>
    public class Wml2xslt {
        public const string WordSchema = "http://schemas.microsoft.com/office/word/2003/wordml";
        public const string XsltSchema = "http://www.w3.org/1999/XSL/Transform";
        public const string OfficeSchema = "urn:schemas-microsoft-com:office:office";
        public const string AmlSchema = "http://schemas.microsoft.com/aml/2001/core";
        public const string DtSchema = "uuid:C2F41010-65B3-11d1-A29F-00AA00C14882";

        /// <summary>
        /// Namespaces that Word itself writes into a WordprocessingML file (or that belong to XML
        /// and XSLT); they are never offered as the user's markup.
        /// </summary>
        public static readonly string[] ReservedNamespaces = new string[] {
            WordSchema,                                                  // w
            "http://schemas.microsoft.com/office/word/2003/auxHint",     // wx
            "http://schemas.microsoft.com/office/word/2003/wordml/sp2",  // wsp
            AmlSchema,                                                   // aml
            OfficeSchema,                                                // o
            "urn:schemas-microsoft-com:vml",                             // v
            "urn:schemas-microsoft-com:office:word",                     // w10
            "http://schemas.microsoft.com/schemaLibrary/2003/core",      // sl
            DtSchema,                                                    // dt
            "urn:schemas-microsoft-com:office:smarttags",                // st1
            "http://schemas.openxmlformats.org/markup-compatibility/2006", // ve
            XsltSchema,                                                  // xsl
            "http://www.w3.org/XML/1998/namespace",                      // xml
            "http://www.w3.org/2000/xmlns/"                              // xmlns
        };

        /// <summary>
        /// Converts the template read from wordml into a stylesheet written to xslt, taking
        /// namespaceUri as the user's markup when the template holds more than one candidate.
        /// The writer is flushed, not closed. Throws when the template has no custom markup or a
        /// step fails.
        /// </summary>
        public void Execute(XmlReader wordml, XmlWriter xslt, string namespaceUri) {
            UserOptions options = new UserOptions();
            if (namespaceUri != null && namespaceUri.Length > 0) {
                // the prefix is filled in by XmlProcessor from the document's declarations
                options.UserNS[namespaceUri] = null;
            }

            XmlProcessor processor = new XmlProcessor(options);
            if (!processor.LoadFile(wordml)) {
                throw new Exception("The WordprocessingML template could not be read.");
            }
            if (!processor.PrepareXslt()) {
                throw new Exception("No custom XML markup found: the WordprocessingML template must hold " +
                                    "XML elements of a user namespace" +
                                    (namespaceUri != null && namespaceUri.Length > 0 ? " (" + namespaceUri + ")" : "") +
                                    " to generate an XSL transform.");
            }
            if (!processor.GenerateTemplates()) {
                throw new Exception("The XSL templates could not be generated from the WordprocessingML template.");
            }
            if (!processor.WriteFile(xslt)) {
                throw new Exception("The XSL transform could not be written.");
            }
            xslt.Flush();
        }
    }
}
