namespace VELLATRO.xslt {
    using System.Collections;

    /// <summary>
    /// Settings for one conversion, holding only what XmlProcessor reads and writes. The defaults
    /// are those of a plain run: element-only content, one chosen namespace, short warnings, no
    /// data binding, and the input order of the data (SeedOrdered empty).
    /// </summary>
    internal class UserOptions {
        // Mixed content adds text() templates and, when a template cannot be merged into stream
        // order, stops the run; a plain run binds elements only.
        private bool m_mixedContent = false;
        // Every non-Word namespace is taken only when this is set; otherwise UserNS decides.
        private bool m_nsAll = false;
        private bool m_verbose = false;
        private bool m_dbinding = false;
        // When false, XmlProcessor ends the process on some warnings (Environment.Exit).
        private bool m_alwaysGenerateXslt = false;
        private string m_inFile = null;
        private string m_outFile = null;
        // namespace URI -> prefix; XmlProcessor fills in the prefix it finds in the document
        private Hashtable m_userNS = new Hashtable();
        // template element name (as in the match, e.g. "ns0:Order") -> bool
        private Hashtable m_seedOrdered = new Hashtable();

        public bool MixedContent {
            get { return m_mixedContent; }
        }

        public bool NSAll {
            get { return m_nsAll; }
        }

        public bool Verbose {
            get { return m_verbose; }
        }

        public bool DBinding {
            get { return m_dbinding; }
        }

        public bool AlwaysGenerateXSLT {
            get { return m_alwaysGenerateXslt; }
        }

        public string InFile {
            get { return m_inFile; }
        }

        public string OutFile {
            get { return m_outFile; }
        }

        public Hashtable UserNS {
            get { return m_userNS; }
        }

        public Hashtable SeedOrdered {
            get { return m_seedOrdered; }
        }
    }
}
