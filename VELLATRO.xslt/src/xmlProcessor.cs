#define DEBUG

namespace VELLATRO.xslt {
    using System;
    using System.Collections;
    using System.Diagnostics;
    using System.IO;
    using System.Xml;
    using System.Xml.XPath;

    internal class XmlProcessor {
        private const string CUSTOMPR = "o:CustomDocumentProperties";
        private const string DOCPR = "w:docPr";
        private const string DT = "dt";
        private const string IGNOREMIXED = "w:ignoreMixedContent";
        private const string OFF = "off";
        private const string OPI = "o:processingInstructions";
        private const string ROOTMODE = "root";
        private const string SHOWXMLTAGS = "w:showXMLTags";
        private const string TEXT = "w:t";
        private const string VAL = "w:val";
        private const string WORDDOC = "w:wordDocument";
        private const string XSLTATTRIBUTE = "xsl:attribute";
        private const string XSLTDOT = ".";
        private const string XSLTFOREACH = "xsl:for-each";
        private const string XSLTNAME = "name";
        private const string XSLTNAMESELECT = "name()";
        private const string XSLTNAMESPACE = "namespace";
        private const string XSLTPI = "processing-instruction()";
        private const string XSLTSELECT = "select";
        private const string XSLTTEXT = "xsl:text";
        private const string XSLTVALNAME = "{name()}";
        private const string XSLTVALNAMESPACE = "{namespace-uri()}";
        private const string XSLTVALUEOF = "xsl:value-of";
        private XmlDocument m_doc = new XmlDocument();
        private XmlNamespaceManager m_nsmgr;
        private string m_nsuris;
        private UserOptions m_options;
        private string _userns;
        private Hashtable m_reservedns;
        private Hashtable m_seenTmplts;
        private ArrayList m_seenWarnings;
        private XmlElement m_StyleSheet;
        private Hashtable m_userns;
        private XmlNode m_UserRoot;

        public string userns {
            get { return _userns; }

            set { _userns = value; }
        }

        public XmlProcessor(UserOptions options) {
            m_options = options;

            // Trim 'reserved' namespaces so that they do not appear as options
            m_reservedns = new Hashtable(Wml2xslt.ReservedNamespaces.Length);
            m_seenTmplts = new Hashtable();
            m_seenWarnings = new ArrayList();
            foreach (string ns in Wml2xslt.ReservedNamespaces) {
                if (ns != null) {
                    m_reservedns.Add(ns, null);
                }
            }
        }

        /// <summary>
        /// Turns a user-markup node into a template body that copies over every attribute of the
        /// matched data element, in a user namespace or in none.
        /// </summary>
        private void AddAttributesFromInput(XmlNode node) {
            // remove namespaced attributes. We predigest those attributes as elements ;)
            ArrayList removemes;
            if (node.Attributes != null) {
                removemes = new ArrayList(node.Attributes.Count);
                foreach (XmlAttribute att in node.Attributes) {
                    // Attributes in a chosen user namespace are removed here because the for-each
                    // below copies them from the input data at transform time instead.
                    if (m_userns.Contains(att.NamespaceURI)) {
                        removemes.Add(att);
                    }
                }

                foreach (XmlAttribute att in removemes) {
                    node.Attributes.Remove(att);
                }
            }

            // insert an <xsl:for-each select="@cmp1:*|@cmp2:*|..."> element to handle arbitrary attributes
            XmlElement foreachel = m_doc.CreateElement(XSLTFOREACH, Wml2xslt.XsltSchema);
            XmlAttribute attr = m_doc.CreateAttribute(XSLTSELECT, null);
            string selectvalue = "";
            foreach (string userns in m_userns.Keys) {
                selectvalue += "| @" +
                               m_nsmgr.LookupPrefix(m_doc.NameTable.Get(userns)) +
                               ":*";
            }
            // lastly, look for attributes w/o a namespace. This shows up in WSML for schemarefs...
            attr.Value = selectvalue.Substring(2) + "|@*[namespace-uri()='']";
            foreachel.Attributes.Append(attr);

            // Insert an <xsl:attribute name="{name()}" namepsace="{namespace-uri()}"> element
            XmlElement valueof = m_doc.CreateElement(XSLTATTRIBUTE, Wml2xslt.XsltSchema);
            attr = m_doc.CreateAttribute(XSLTNAME, null);
            attr.Value = XSLTVALNAME;
            XmlAttribute namespc = m_doc.CreateAttribute(XSLTNAMESPACE, null);
            namespc.Value = XSLTVALNAMESPACE;
            valueof.Attributes.Append(attr);
            valueof.Attributes.Append(namespc);

            // Insert a <xsl:value-of select="."> element into that
            XmlElement select = m_doc.CreateElement(XSLTVALUEOF, Wml2xslt.XsltSchema);
            attr = m_doc.CreateAttribute(XSLTSELECT, null);
            attr.Value = XSLTDOT;
            select.Attributes.Append(attr);

            valueof.AppendChild(select);
            foreachel.AppendChild(valueof);

            if (node.ChildNodes != null) {
                // ChildNodes is never null for an XmlNode, so this branch always runs; on a node
                // with no children ChildNodes[0] is null and InsertBefore then appends.
                node.InsertBefore(foreachel, node.ChildNodes[0]);
            }
            else {
                node.AppendChild(foreachel);
            }
        }

        /// <summary>
        /// Adds the document settings that the generated output needs: XML tags hidden, mixed
        /// content ignored when that mode is off, and a processing-instruction property filled at
        /// transform time.
        /// </summary>
        private void AddDocPrElements(XmlNode WordDocument) {
            XmlNamespaceManager namespaceManager =
                GetWordSpecificNSMgr();

            // Find a w:showXMLTags element in docPr, if there isn't one, create it and add it
            XmlNode docprnode =
                SelectSingleNodeNoFail(WordDocument, DOCPR, namespaceManager);
            // If the document has no w:docPr, nothing here is added, not even the custom
            // properties.
            if (docprnode != null) {
                XmlNode showxmlnode =
                    SelectSingleNodeNoFail(WordDocument,
                                           "w:docPr/w:showXMLTags",
                                           namespaceManager);
                if (showxmlnode == null) {
                    showxmlnode = m_doc.CreateElement(SHOWXMLTAGS, Wml2xslt.WordSchema);
                    XmlAttribute attr = m_doc.CreateAttribute(VAL, Wml2xslt.WordSchema);
                    attr.Value = OFF;
                    showxmlnode.Attributes.Append(attr);
                    docprnode.AppendChild(showxmlnode);
                }

                if (!m_options.MixedContent) {
                    // Find a w:ignoreMixedContent element in docPr, if there isn't one, create it and add it
                    XmlNode ignorexmlnode =
                        SelectSingleNodeNoFail(WordDocument,
                                               "w:docPr/w:ignoreMixedContent",
                                               namespaceManager);
                    if (ignorexmlnode != null) {
                        // there was already an ignore mixed content tag there, perhaps the multiple namespaces
                        // feature already took care of that node. So, remove its attributes, since this will
                        // fail validation now
                        ignorexmlnode.Attributes.RemoveAll();
                    }
                    else {
                        ignorexmlnode = m_doc.CreateElement(IGNOREMIXED, Wml2xslt.WordSchema);
                        docprnode.AppendChild(ignorexmlnode);
                    }
                }

                XmlNode customnode = SelectSingleNodeNoFail(WordDocument, CUSTOMPR, namespaceManager);
                if (customnode == null) {
                    customnode = m_doc.CreateElement(CUSTOMPR, Wml2xslt.OfficeSchema);
                    WordDocument.AppendChild(customnode);
                }

                // Either add or update the PI tag
                XmlNode pinode = SelectSingleNodeNoFail(customnode, OPI, namespaceManager);
                if (pinode == null) {
                    pinode = m_doc.CreateElement(OPI, Wml2xslt.OfficeSchema);
                    XmlAttribute attr = m_doc.CreateAttribute(DT, Wml2xslt.DtSchema);
                    attr.Value = "string";
                    pinode.Attributes.Append(attr);
                    customnode.AppendChild(pinode);
                }

                // Builds a for-each over the data's processing instructions that writes each one
                // as the text "<?name value?>", so they end up inside the property value.
                XmlElement foreachnode = m_doc.CreateElement(XSLTFOREACH, Wml2xslt.XsltSchema);
                XmlAttribute attrnode = m_doc.CreateAttribute(XSLTSELECT, null);
                attrnode.Value = XSLTPI;
                foreachnode.Attributes.Append(attrnode);
                XmlElement textopnode = m_doc.CreateElement(XSLTTEXT, Wml2xslt.XsltSchema);
                XmlElement textclnode = m_doc.CreateElement(XSLTTEXT, Wml2xslt.XsltSchema);
                XmlElement textspacenode = m_doc.CreateElement(XSLTTEXT, Wml2xslt.XsltSchema);
                textopnode.InnerText = "<?";
                textclnode.InnerText = "?>";
                textspacenode.InnerText = " ";
                XmlElement namevalnode = m_doc.CreateElement(XSLTVALUEOF, Wml2xslt.XsltSchema);
                XmlElement vlvalnode = m_doc.CreateElement(XSLTVALUEOF, Wml2xslt.XsltSchema);
                XmlAttribute nameattrnode = m_doc.CreateAttribute(XSLTSELECT, null);
                XmlAttribute valattrnode = m_doc.CreateAttribute(XSLTSELECT, null);
                nameattrnode.Value = XSLTNAMESELECT;
                valattrnode.Value = XSLTDOT;
                namevalnode.Attributes.Append(nameattrnode);
                vlvalnode.Attributes.Append(valattrnode);
                foreachnode.AppendChild(textopnode);
                foreachnode.AppendChild(namevalnode);
                foreachnode.AppendChild(textspacenode);
                foreachnode.AppendChild(vlvalnode);
                foreachnode.AppendChild(textclnode);
                // space separate the processing instructions
                pinode.AppendChild(m_doc.CreateSignificantWhitespace(" "));
                pinode.AppendChild(foreachnode);
            }
        }

        /// <summary>
        /// Adds newValue to a '|'-separated list only when it is not already one of its terms; the
        /// match is exact, so "a" and " a" count as different.
        /// </summary>
        private string AddMatchIfNew(string accumulator, string newValue) {
            bool isdup = false;
            foreach (string templ in accumulator.Split('|')) {
                // Once isdup is true it stays true, so the loop stops at the first equal term.
                isdup = isdup || templ.Equals(newValue);
                if (isdup) {
                    break;
                }
            }
            return accumulator + (isdup ? "" : "|" + newValue);
        }

        // this function appends a temporary w:r containing an empty w:t to the given node
        // and returns the w:t, or null if the run could not be inserted.
        private XmlNode AddTempTR(XmlNode parent) {
            Debug.Assert(parent != null, "Adding TR into children of a null node");

            // Add temporary w:r WordprocessingML element
            XmlElement newrun = m_doc.CreateElement("w:r", Wml2xslt.WordSchema);
            XmlElement newnode = m_doc.CreateElement(TEXT, Wml2xslt.WordSchema);
            newrun.AppendChild(newnode);

            // Insert run into parent
            try {
                parent.AppendChild(newrun);
            } catch (InvalidOperationException) {
                return null;
            }

            return newnode;
        }

        // RETURN: a string consisting of the new prefix
        // USE AT OWN RISK - SIDE EFFECT: checking to see if the intended prefix is used, and generating a new prefix until it is not. 
        private string ChangePrefix(XmlNode WordDocument, string ns, string oldPrefix) {
            string prefix;
            int increment = 0;

            do {
                //increment until no prefix in the doc
                increment++;
                prefix = "ns" + increment + oldPrefix;
            } while (SelectNodesNoFail(WordDocument,
                                       "//*[substring-before(name(), concat(':', local-name())) = '" + prefix + "']",
                                       null).Count > 0);

            // Find all namespaced nodes
            string illegalpath = "//*[namespace-uri() = '" + ns + "']" +
                                 "|//@*[namespace-uri() ='" + ns + "']";
            foreach (XmlNode node in SelectNodesNoFail(WordDocument, illegalpath, null)) {
                node.Prefix = prefix;
            }

            return prefix;
        }

        /// <summary>
        /// Fills m_userns with the namespaces whose elements become templates, and returns false
        /// when there are none.
        /// </summary>
        private bool ChooseNamespaces(XmlElement XslStylesheet, XmlNode WordDocument) {
            m_userns = new Hashtable();
            int nscount;
            ArrayList docns = ExtractUserNamespaces(XslStylesheet, WordDocument, out nscount);
            if (docns.Count == 0 || nscount < 1) {
                WarnUser("Error: No XML markup found",
                         "Error: The WordprocessingML document must contain arbitrary XML markup in order to generate an XSL transform.",
                         null, null);
                return false;
            }

            // With exactly one candidate it is taken without looking at the user options.
            if (docns.Count == 1) {
                m_userns.Add(docns[0], null);
            }
            else {
                // check to see if the user specified all namespaces
                foreach (string ns in docns) {
                    // With more than one candidate, only those named in UserNS, or every one when
                    // NSAll is set, are kept; the value stored is the prefix that
                    // ExtractUserNamespaces recorded.
                    if (m_options.NSAll || m_options.UserNS.Contains(ns)) {
                        // namespace was specified in WSML
                        m_userns.Add(ns, m_options.UserNS[ns]);
                    }
                }
            }


            // show a list of Namespaces to use, if m_userns is still unitialized
            if (m_userns.Count == 0) {
                m_userns = SelectNamespace(m_userns, docns);
            }

            if (m_userns.Count == 0) {
                Console.WriteLine("No namespaces were selected.");
                return false;
            }

            return true;
        }

        // Try to do clever things with common path specializations
        private void CombinePaths(string basePath, ArrayList specializations) {
            // The list is changed in place; the caller writes one union term per entry left in it.
            if (specializations.Count >= 2) {
                int tailLimit;
                string tailSpecialization =
                    FindTailSpecialization(specializations, out tailLimit);
                if (tailSpecialization != null) {
                    Debug.Assert(tailLimit >= 2, "pointless tail specialization " + tailSpecialization);
                    // look for matching complements for nodes specialized [2] .. [tailLimit-1]
                    for (; tailLimit > 1; tailLimit--) {
                        bool foundComp = false;
                        foreach (string specialization in specializations) {
                            if (tailSpecialization != specialization) {
                                string spec = specialization;
                                Debug.Assert(!spec.Equals(""), "unspecialized template found");
                                spec = spec.Trim();
                                Debug.Assert(spec.StartsWith("[") && spec.EndsWith("]"), "bad specialization: " + spec);
                                spec = spec.Substring(1, spec.Length - 2);
                                // attempt to find element that differ only in the first tailLimit elements
                                if (IntParseNoFail(spec) == tailLimit - 1) {
                                    foundComp = true;
                                    // if a matching complement is found, remove the complement from the specialization
                                    // list and proceed to the next smallest element outside the tail
                                    specializations.Remove(specialization);
                                    break;
                                }
                            }
                        }
                        // if we rejected a common expansion, stop
                        if (!foundComp) break;
                    }

                    // remove the tail from the array
                    specializations.Remove(tailSpecialization);
                    // If the tail reaches position 1, every position matches, so the term becomes
                    // empty and the plain path is left.
                    string newTail = tailLimit > 1 ? "[position() >= " + tailLimit + "]" : "";
                    specializations.Add(newTail);
                }
            }
        }

        // compare two nodes to see if they match in content. if checkAttrs is true,
        // also match attributes.
        private bool ContentsMatch(XmlNode template1, XmlNode template2, bool checkAttrs) {
            if (!template1.Name.Equals(template2.Name) ||
                !template1.NamespaceURI.Equals(template2.NamespaceURI)) {
                return false;
            }

            // XmlNode.ChildNodes is never null, so in practice this test is always false and the
            // count check decides.
            if ((template1.ChildNodes == null || template2.ChildNodes == null) &&
                (template1.ChildNodes != null || template2.ChildNodes != null)) {
                // indeterminate case. will only return false if the two templates don't have
                // children or if the counts don't match
                return false;
            }

            if (template1.ChildNodes.Count != template2.ChildNodes.Count) {
                return false;
            }

            if (checkAttrs) {
                if (template1.Attributes == null || template2.Attributes == null) {
                    if (template1.Attributes != null || template2.Attributes != null) {
                        // indeterminate case. will only return false if the two templates don't have
                        // children or if the counts don't match
                        return false;
                    }
                }
                else {
                    if (template1.Attributes.Count != template2.Attributes.Count) {
                        return false;
                    }

                    foreach (XmlNode attr in template1.Attributes) {
                        bool found = false;
                        foreach (XmlNode attr2 in template2.Attributes) {
                            found = found || attr2.Value.Equals(attr.Value);
                        }

                        if (!found) {
                            return false;
                        }
                    }
                }
            }

            // iterate through the children
            foreach (XmlNode child in template1.ChildNodes) {
                if (child.NodeType != XmlNodeType.SignificantWhitespace) {
                    bool found = false;
                    foreach (XmlNode child2 in template2.ChildNodes) {
                        if (child2.NodeType != XmlNodeType.SignificantWhitespace) {
                            // Attributes of children are always compared, even when checkAttrs is
                            // false for the top pair.
                            found = found || ContentsMatch(child, child2,
                                                           true);
                        }
                    }

                    if (!found) {
                        return false;
                    }
                }
            }

            return true;
        }


        // CreateTemplates: Alright, this is the really complicated method of them all. I'll try to detail what it does
        //		here. 
        // Supplied with:
        //		*	a node, and a given node.	

        // RETURNS:
        //		*	a chunk of XSL code for transforming that element.
        //		*	Recursively calls itself for all descendant elements, that are its children, and in non-pure formatting

        // SYNTAX: CreateTemplates (thisNode, thisNode via XPath, match via XPath)

        private ArrayList CreateTemplates(XmlNode thisNode, string xpathToHere, string selectToHere) {
            ArrayList newTemplates = new ArrayList();
            // check to see if the current node is worthy of a template, i.e. are any of its ancestors
            // worthy of a template. We do this by walking up the tree until we a) hit a non pure-formatting node
            // or b) hit the root node of the document.
            XmlNode ParentNode = thisNode;
            // Stops at m_UserRoot so the document root's own wrapper is never pulled into a
            // template.
            while (ParentNode != m_UserRoot && ParentNode.ParentNode != null
                   && !IsSlurpingBoundary(ParentNode.ParentNode) && IsPureFormatting(ParentNode.ParentNode, thisNode)) {
                ParentNode = ParentNode.ParentNode;
            }

            // Create a <xsl:template> element
            XmlElement XslTemplate = m_doc.CreateElement("xsl:template", Wml2xslt.XsltSchema);

            // set the XPath expression to match from the root node to this node (MinusStructure)
            // The XPath expression is the XPath of this node (slurping up all the node's pure formatting XML 
            // descendants), e.g. /root/node1/node2/... being replace by the actual node names.
            XslTemplate.SetAttribute("match", xpathToHere);

            // create an apply-templates statement
            // select contains XPath from the nodes at the slurping boundry to the current node
            newTemplates.Add(XslTemplate);
            // Must run before AppendChild below: the apply-templates element takes ParentNode's
            // place in the tree, and only then is ParentNode moved into the template.
            XmlElement applyTemplateNode = ReplaceWithApplyTemplatesSelect(ParentNode, selectToHere);
            InsertIntoSeenHash(xpathToHere, XslTemplate, applyTemplateNode);
            XslTemplate.AppendChild(ParentNode);

            // populate guide inserts value-of statements into the <xsl:template> element
            PopulateGuide(thisNode, xpathToHere, newTemplates);
            // Runs after PopulateGuide so the attribute-copying for-each goes in front of the body
            // that already has its value-of directives.
            AddAttributesFromInput(thisNode);

            return newTemplates;
        }

        /// <summary>
        /// Makes a "text()" template for mixed content. The enclosing formatting climbs up to the
        /// first ancestor that holds user markup, and the apply-templates element takes its place.
        /// Returns null for a repeated XPath.
        /// </summary>
        private XmlNode CreateTextTemplate(XmlNode thisNode, string xpathToHere) {
            XmlNode nextnode = thisNode.ParentNode;
            Debug.Assert(thisNode.ParentNode != null, "can't create a template for a text() with no parent");
            bool oneText = false;
            while (thisNode.ParentNode != null && IsPureFormatting(thisNode.ParentNode)) {
                thisNode = thisNode.ParentNode;
            }

            // The reason we have prematurely set the oneText flag to false is that w:r tags have implied formatting. 
            // For instance the <rPr> in: 
            //   <w:p>
            //     <w:r> HERE <text /></w:r> 
            //     <w:r> AND HERE <text /> </w:r> 
            //   </w:p> 
            // is not explicitly given

            // check to see if we've already seen this text, if so pop it out
            if (m_seenTmplts.Contains(xpathToHere)) {
                WarnUser("Warning: XPath contains multiple text nodes.",
                         "Warning: The following XPath contains multiple text nodes. The resulting XSL transform will contain only a single template for text within the node",
                         xpathToHere, thisNode.Name);
                if (thisNode.ParentNode != null) {
                    thisNode.ParentNode.RemoveChild(thisNode);
                }
                return null;
            }

            // Create an apply-templates element, insert it before the text node and remove the text() node
            XmlNode frontw_r;
            // A raw text node cannot hold a run, so the first w:t in its parent, made if needed,
            // becomes the anchor and the climb is repeated from it.
            if (thisNode.NodeType == XmlNodeType.Text) {
                Debug.Assert(thisNode.ParentNode != null, "can't create a template for a text() with no parent");
                frontw_r = GetFirstText(thisNode.ParentNode, true, out oneText);
                Debug.Assert(frontw_r != null, "couldn't create a run of text");
                thisNode.ParentNode.RemoveChild(thisNode);
                thisNode = frontw_r;
                nextnode = thisNode.ParentNode;
                // as we saw in the above comment, if we encounter w:t tags, we have multiple implied runs
                while (thisNode.ParentNode != null && IsPureFormatting(thisNode.ParentNode)) {
                    thisNode = thisNode.ParentNode;
                }
            }

            XmlElement applyTemplateNode = ReplaceWithApplyTemplatesSelect(thisNode, "text()");

            // Create a <xsl:template> element
            XmlElement XslTemplate = m_doc.CreateElement("xsl:template", Wml2xslt.XsltSchema);
            XslTemplate.SetAttribute("match", xpathToHere);
            InsertIntoSeenHash(xpathToHere, XslTemplate, applyTemplateNode);

            // Insert value-of inside xsl:template element
            XmlElement valueOfNode = m_doc.CreateElement(XSLTVALUEOF, Wml2xslt.XsltSchema);
            valueOfNode.SetAttribute(XSLTSELECT, XSLTDOT);
            // throw out formatting, because only the first node needs to contain formatting      // clean up children
            frontw_r = GetFirstText(thisNode, true, out oneText);
            Debug.Assert(frontw_r != null, "couldn't create a run of text");

            if (!oneText) {
                WarnUser("Warning: Text node contains mulitple types of formatting.",
                         "Warning: The text locatoed in the following XPath contains multiple types of formatting. The resulting XSL transform will apply only the first type of formatting encountered in that node.",
                         xpathToHere, thisNode.Name);
            }

            if (frontw_r != null) {
                nextnode = frontw_r;
            }

            // Removing while a live XmlNodeList is looped over moves the later nodes down, so this
            // may skip every other child.
            foreach (XmlNode child in nextnode.ChildNodes) {
                nextnode.RemoveChild(child);
            }

            nextnode.AppendChild(valueOfNode);
            XslTemplate.AppendChild(thisNode);
            return XslTemplate;
        }

        /// <summary>
        /// Goes through the document breadth first, collecting each xmlns-declared namespace that
        /// is not reserved and has at least one element outside smart tags. It also declares each
        /// prefix on the stylesheet and records it in m_nsmgr. namespaceCount always equals the
        /// returned Count.
        /// </summary>
        private ArrayList ExtractUserNamespaces(XmlElement XslStylesheet, XmlNode WordDocument, out int namespaceCount) {
            ArrayList nss = new ArrayList();
            Queue que = new Queue();
            XmlNode current = WordDocument;
            namespaceCount = 0;
            que.Enqueue(current);
            while (que.Count > 0) {
                current = (XmlNode) que.Dequeue();
                if (current.Attributes != null) {
                    foreach (XmlAttribute att in current.Attributes) {
                        if (att.Prefix == "xmlns") {
                            string ns = att.Value;
                            string prefix = att.LocalName; // e.g. from xmlns:encoding="urn:schemas-microsoft-com:office:encoding"

                            // this code is confusing because the hashtable (m_nsmgr) contains a list of namespace uris 
                            // and prefixes (matching mode and actual, respectively). we need to make sure that the prefix
                            // is not already taken, which is why we check to see if the uri has changed

                            // if the prefix wasn't assigned, or if the prefix is assigned but doesn't match, then create a new mapping
                            string s = m_nsmgr.LookupNamespace(m_nsmgr.NameTable.Get(prefix));
                            // A prefix that is already bound to another URI is renamed in the
                            // whole document so that the two namespaces stay apart in the
                            // stylesheet.
                            if (s != null && !s.Equals(ns)) {
                                // if the prefix was assigned, and the uri isn't correct
                                // rename the prefix
                                prefix = ChangePrefix(WordDocument, ns, prefix);

                                Debug.Assert(WordDocument != null, "root document is null");
                                // bind it on the root element, since all namespaces should be visible there
                                XmlAttribute newAtt = m_doc.CreateAttribute("xmlns:" + prefix);
                                newAtt.Value = ns;
                                WordDocument.Attributes.Append(newAtt);
                                // also add as an xmlns:xsl element; the nsAttribute can't be shared
                                XslStylesheet.Attributes.Append((XmlAttribute)
                                                                newAtt.CloneNode(true));
                            }

                            if (m_options.UserNS.Contains(ns)) {
                                m_options.UserNS[ns] = prefix;
                            }

                            if (XslStylesheet != null) {
                                XslStylesheet.SetAttribute("xmlns:" + prefix, ns);
                            }

                            // The first prefix seen for a URI wins; later prefixes for the same
                            // URI are not added to m_nsmgr.
                            if (m_nsmgr.LookupPrefix(m_nsmgr.NameTable.Get(ns)) == null) {
                                // don't add this unless it isn't already there.
                                m_nsmgr.AddNamespace(prefix, ns);
                            }

                            if (!m_reservedns.Contains(ns) && !nss.Contains(ns) &&
                                IsNotCustomSmartTagNamespace(ns, current)) {
                                nss.Add(ns);
                                namespaceCount++;
                            }
                        }
                    }
                }

                if (current.ChildNodes != null) {
                    foreach (XmlNode child in current.ChildNodes) {
                        que.Enqueue(child);
                    }
                }
            }

            return nss;
        }

        /// <summary>
        /// Returns the entry of the form "[position() &gt;= n]" and gives n in tailLimit; with no
        /// such entry it returns null and tailLimit is -1.
        /// </summary>
        private string FindTailSpecialization(ArrayList specializations, out int tailLimit) {
            string foundTail = null;
            tailLimit = -1;
            foreach (string specialization in specializations) {
                string spec = specialization;
                Debug.Assert(!spec.Equals(""), "unspecialized template found");
                spec = spec.Trim();
                Debug.Assert(spec.StartsWith("[") && spec.EndsWith("]"), "bad specialization: " + spec);
                spec = spec.Substring(1, spec.Length - 2);
                if (spec.StartsWith("position() >=")) {
                    Debug.Assert(foundTail == null, "multiple tail specializations found");
                    foundTail = specialization;
                    tailLimit = IntParseNoFail(spec.Substring("position() >=".Length));
                }
            }
            return foundTail;
        }

        /// <summary>
        /// Requires PrepareXslt to have returned true, so that m_UserRoot and m_StyleSheet are set.
        /// </summary>
        public bool GenerateTemplates() {
            // the seentemplate hash table helps us not copy templates more than once. 
            m_seenTmplts.Clear();

            // GenerateTemplates through the document body; for every element, call CreateTemplates()
            ArrayList templates =
                CreateTemplates(m_UserRoot, "/" + m_UserRoot.Name, m_UserRoot.Name);

            //condense into 1-2 passes
            PostProcessTemplates(templates);
            // add the templates
            foreach (XmlNode node in templates) {
                m_StyleSheet.AppendChild(node);
            }
            return true;
        }

        // NOTE: this method will create a "temp" w:r node if createIfNotPresent = true and node
        //   contains no child w:t nodes, OR there are e.g. w:fldChars in there and the first w:r in doc order
        //   has no w:t tags. The caller of this method takes care of the cleanup
        private XmlNode GetFirstText(XmlNode node, bool createIfNotPresent, out bool atMostOne) {
            atMostOne = true;
            XmlNode newrun = null;
            XmlNode fp = null;
            XmlNode root = node;
            Stack stk = new Stack();

            // initialize the top of the stack
            Debug.Assert(node.ChildNodes != null, "child nodes is null, not empty, null!");
            // An empty node with creation on skips the search and gets a temporary run at once.
            if (!createIfNotPresent || node.ChildNodes.Count > 0) {
                // insert children of node in reverse order so that we do a depth-first pre-fix (in doc order) traversal
                for (int i = node.ChildNodes.Count - 1; i >= 0; i--) {
                    stk.Push(node.ChildNodes[i]);
                }
            }
            else {
                return AddTempTR(node);
            }

            //do a depth first search to find all child w:t nodes
            while (stk.Count > 0) {
                node = (XmlNode) stk.Pop();
                bool wsml = node.NamespaceURI.Equals(Wml2xslt.WordSchema);

                if (wsml && node.LocalName.Equals("p")) {
                    fp = node;
                }

                //if this isn't user markup, then push its children onto the stack
                if (!m_userns.Contains(node.NamespaceURI)) {
                    if (wsml && node.LocalName.Equals("t")) {
                        // After a second w:t is found atMostOne stays false, because newrun is not
                        // null from then on.
                        atMostOne = newrun == null;
                        if (atMostOne) {
                            // we have found a good node, but keep going anyway
                            // in this search, so that we may ensure that there is
                            // only one child text node in the given node
                            newrun = node;
                        }
                        else {
                            // remove all but one of the nodes
                            XmlNode remove = node.ParentNode;
                            Debug.Assert(remove != null, "w:t node has no parent");
                            Debug.Assert(remove.LocalName.Equals("r") && remove.NamespaceURI.Equals(Wml2xslt.WordSchema),
                                         "parent of w:t is not w:r, but" + remove.Name);
                            remove.ParentNode.RemoveChild(remove);
                        }
                    }
                    else {
                        // insert children of node in reverse order so that we do a depth-first pre-fix (in doc order) traversal
                        for (int i = node.ChildNodes.Count - 1; i >= 0; i--) {
                            stk.Push(node.ChildNodes[i]);
                        }
                    }
                }
            }

            if (createIfNotPresent && newrun == null) {
                // The run is put into the last w:p seen in the search, or into a new w:p added at
                // the end of root when none exists.
                if (fp == null) {
                    // no need to worry about smarttags or custom xml tags...
                    // they are handled in other method.
                    fp = m_doc.CreateElement("w:p", Wml2xslt.WordSchema);
                    root.AppendChild(fp);
                }

                // if we are creating, stop, and don't try again
                return AddTempTR(fp);
            }
            else {
                return newrun;
            }
        }

        /// <summary>
        /// Returns the part of the select after its last '/', or the whole value when there is no
        /// '/'; for example "a/b[2]" gives "b[2]".
        /// </summary>
        private string GetNameFromApplyTemplate(XmlNode template) {
            XmlNode select_ns = template.Attributes.GetNamedItem(XSLTSELECT, "");
            if (select_ns == null) {
                return null;
            }

            string select = select_ns.Value;

            int trimlen = select.LastIndexOf("/") + 1;
            return select.Substring(trimlen, select.Length - trimlen);
        }

        /// <summary>
        /// Same as GetNameFromApplyTemplate but reads "match"; "/root/item[3]" gives "item[3]".
        /// </summary>
        private string GetNameFromTemplate(XmlNode template) {
            XmlNode match_ns = template.Attributes.GetNamedItem("match", "");
            if (match_ns == null) {
                return null;
            }

            string match = match_ns.Value;

            int trimlen = match.LastIndexOf("/") + 1;
            return match.Substring(trimlen, match.Length - trimlen);
        }

        private string GetNameFromXpath(string XPath) {
            int trimlen = XPath.LastIndexOf("/") + 1;

            return XPath.Substring(trimlen, XPath.Length - trimlen);
        }

        /// <summary>
        /// Prefixes w, aml, xsl, o and dt are bound here on purpose, apart from m_nsmgr, so that
        /// fixed Word XPaths work whatever prefixes the input uses.
        /// </summary>
        private XmlNamespaceManager GetWordSpecificNSMgr() {
            XmlNamespaceManager namespaceManager =
                new XmlNamespaceManager(m_doc.NameTable);
            namespaceManager.AddNamespace("w", Wml2xslt.WordSchema);
            namespaceManager.AddNamespace("aml", Wml2xslt.AmlSchema);
            namespaceManager.AddNamespace("xsl", Wml2xslt.XsltSchema);
            namespaceManager.AddNamespace("o", Wml2xslt.OfficeSchema);
            namespaceManager.AddNamespace(DT, Wml2xslt.DtSchema);
            return namespaceManager;
        }

        /// <summary>
        /// In data binding mode a node whose children are all user elements is taken out of the
        /// tree and its user children are templated in its place, with this node's name put in
        /// front of their selects. Otherwise the node itself is added to nodesToTemplate. Returns
        /// the XPaths of the nodes taken out.
        /// </summary>
        private ArrayList GrabNodesToTemplate(XmlNode thisNode, string xpathToHere, ArrayList nodesToTemplate) {
            string selectOfThisNode = GetNameFromXpath(xpathToHere);

            ArrayList selectsOfRemovedNodes = new ArrayList();

            if ((m_options.DBinding) && IsPureUserNodes(thisNode)) {
                // The children are looped over as a copy, because the recursion takes a child out
                // of thisNode, which would end a loop over the live list.
                ArrayList children = new ArrayList();
                foreach (XmlNode child in thisNode.ChildNodes) {
                    children.Add(child);
                }

                // Removed nodes from document, we should add back in just the w:t[@Grab]'s children
                foreach (XmlNode child in children) {
                    if (m_userns.Contains(child.NamespaceURI)) {
                        ArrayList templatesToCreate = new ArrayList();
                        string newxpathToHere = xpathToHere + "/" + child.Name;
                        // The XPath is added once for each user child, so the caller can see the
                        // same path more than once.
                        selectsOfRemovedNodes.Add(xpathToHere);
                        selectsOfRemovedNodes.AddRange(GrabNodesToTemplate(child, newxpathToHere,
                                                                           templatesToCreate));
                        nodesToTemplate.AddRange(templatesToCreate);

                        // modify all select clauses in templatestoCreate to take into account this node removal
                        foreach (toTemplate templatetoCreate in templatesToCreate) {
                            templatetoCreate.selectOfThisNode = selectOfThisNode + "/" +
                                                                templatetoCreate.selectOfThisNode;
                        }
                    }
                    else {
                        // any non-user node in this text will be handled by the CreateTemplates call
                    }
                }

                foreach (toTemplate t in nodesToTemplate) {
                    // Children are moved in front of thisNode before it is removed, so they keep
                    // its place in the parent.
                    thisNode.ParentNode.InsertBefore(t.node, thisNode);
                }

                thisNode.ParentNode.RemoveChild(thisNode);
                // If the user root itself was taken out, a new one is looked up through the
                // namespace XPath.
                if (thisNode == m_UserRoot) {
                    SetRootUserNode();
                    Debug.Assert(m_UserRoot != null, "the last remaining user node got removed by db, do something about it!");
                }
                return selectsOfRemovedNodes;
            }
            else {
                toTemplate t = new toTemplate();
                t.node = thisNode;
                t.xpathToThisNode = xpathToHere;
                t.selectOfThisNode = selectOfThisNode;
                nodesToTemplate.Add(t);
                return selectsOfRemovedNodes;
            }
        }

        /// <summary>
        /// Builds m_nsuris as the predicate 'namespace-uri(.) = "a" or namespace-uri(.) = "b"';
        /// Substring(3) drops the leading "or ".
        /// </summary>
        private bool HandleNamespaces(XmlElement XslStylesheet, XmlNode WordDocument) {
            if (ChooseNamespaces(XslStylesheet, WordDocument)) {
                foreach (string ns in m_userns.Keys) {
                    // m_nsuris is never reset, so this must run only once for each processor.
                    m_nsuris = m_nsuris + "or namespace-uri(.) = \"" + ns + "\" ";
                }

                m_nsuris = m_nsuris.Substring(3);
                return true;
            }
            return false;
        }

        // Can only be performed once, after the document has been fully preprocessed
        private void HandleProcessingInstructions(XmlElement XslTemplate) {
            ArrayList toRemove = new ArrayList();
            foreach (XmlNode child in m_doc) {
                if (child.NodeType == XmlNodeType.ProcessingInstruction) {
                    XmlElement textel = m_doc.CreateElement(XSLTTEXT, Wml2xslt.XsltSchema);
                    textel.AppendChild(m_doc.CreateTextNode(child.Value));
                    XmlElement innerel = m_doc.CreateElement("xsl:processing-instruction", Wml2xslt.XsltSchema);
                    innerel.SetAttribute(XSLTNAME, child.Name);
                    innerel.AppendChild(textel);
                    XslTemplate.AppendChild(innerel);
                    toRemove.Add(child);
                }
            }
            foreach (XmlNode child in toRemove) {
                m_doc.RemoveChild(child);
            }
        }

        // inserts the two elements, the xsl:template and the xsl:apply-template tag into the seen tmplts hashtable
        // so that they may be removed later or incorporated later
        private void InsertIntoSeenHash(string currentXPath, XmlNode XslTemplate, XmlNode XslApplyTemplate) {
            MatchPair pair;
            pair.template = XslTemplate;
            pair.applyTemplate = XslApplyTemplate;
            // The trailing position predicate is removed, so "/a/b[2]" and "/a/b[position() >= 3]"
            // share the key "/a/b".
            currentXPath = RemoveSpecializationFromXPath(currentXPath);
            if (m_seenTmplts.Contains(currentXPath)) {
                // if there is an array already, push on the end
                ((ArrayList) m_seenTmplts[currentXPath]).Add(pair);
            }
            else {
                // else create a new one
                ArrayList newmatch = new ArrayList();
                newmatch.Add(pair);
                m_seenTmplts.Add(currentXPath, newmatch);
            }
        }

        /// <summary>
        /// Returns Int32.MinValue for input that cannot be parsed, which never equals a real
        /// position.
        /// </summary>
        private int IntParseNoFail(string str) {
            int result;
            try {
                result = Int32.Parse(str);
            }
            catch {
                result = Int32.MinValue;
                Debug.Assert(false, "bad integer string : " + str);
            }
            return result;
        }

        private bool IsApplyTemplates(XmlNode node) {
            return node != null && node.LocalName.Equals("apply-templates") &&
                   node.NamespaceURI.Equals(Wml2xslt.XsltSchema);
        }

        /// <summary>
        /// Recursive and does not stop early, so its cost is the size of the whole subtree.
        /// </summary>
        private bool IsDescendantOf(XmlNode root, XmlNode target) {
            Debug.Assert(root != null, "null root in IsDescendantOf");
            Debug.Assert(target != null, "null target in IsDescendantOf");

            if (root.ChildNodes == null) {
                return false;
            }

            // return true if target is descendantOf root
            bool rc = false;
            foreach (XmlNode child in root.ChildNodes) {
                rc = rc || (child == target) ||
                     IsDescendantOf(child, target);
            }
            return rc;
        }

        // Checks to see if there are no user nodes among this node's descendants
        private bool IsLeafInUserNamespace(XmlNode node) {
            Queue que = new Queue();

            foreach (XmlNode child in node.ChildNodes) {
                que.Enqueue(child);
            }

            while (que.Count > 0) {
                node = (XmlNode) que.Dequeue();
                if (m_userns.Contains(node.NamespaceURI)) {
                    return false;
                }
                foreach (XmlNode child in node.ChildNodes) {
                    que.Enqueue(child);
                }
            }
            return true;
        }

        /// <summary>
        /// True only when ns has at least one element not marked as a smart tag with w:st='on'.
        /// </summary>
        private bool IsNotCustomSmartTagNamespace(string ns, XmlNode WordDocument) {
            XmlNamespaceManager namespaceManager =
                GetWordSpecificNSMgr();
            string xpath = "//*[namespace-uri()='" + ns + "' and not(@w:st='on')]";
            XmlNodeList lst = SelectNodesNoFail(WordDocument, xpath, namespaceManager);
            return (lst.Count > 0);
        }

        /// <summary>
        /// A node is pure formatting when no descendant is user markup and the only apply-templates
        /// below it select text(). The node itself is not checked.
        /// </summary>
        private bool IsPureFormatting(XmlNode node) {
            Queue que = new Queue();

            foreach (XmlNode child in node.ChildNodes) {
                que.Enqueue(child);
            }

            while (que.Count > 0) {
                node = (XmlNode) que.Dequeue();
                // && binds tighter than ||, so this reads: user markup, or an apply-templates
                // whose select is not "text()"; an apply-templates with no select makes
                // GetNameFromApplyTemplate return null and throw.
                if (m_userns.Contains(node.NamespaceURI) || IsApplyTemplates(node) &&
                    !GetNameFromApplyTemplate(node).Equals("text()")) {
                    // Return false if a non-leaf or non-XSLT schema element was found in the traversal
                    return false;
                }
                foreach (XmlNode child in node.ChildNodes) {
                    que.Enqueue(child);
                }
            }
            return true;
        }

        /// <summary>
        /// Like the one-argument overload, but the node itself must not be user markup and
        /// exemptNode is skipped; its descendants are still checked.
        /// </summary>
        private bool IsPureFormatting(XmlNode node, XmlNode exemptNode) {
            if (m_userns.Contains(node.NamespaceURI)) {
                return false;
            }

            Queue que = new Queue();

            foreach (XmlNode child in node.ChildNodes) {
                que.Enqueue(child);
            }

            while (que.Count > 0) {
                node = (XmlNode) que.Dequeue();
                if (node != exemptNode && (m_userns.Contains(node.NamespaceURI) ||
                                           IsApplyTemplates(node) && !
                                                                     GetNameFromApplyTemplate(node).Equals("text()"))) {
                    // Return false if a non-leaf or non-XSLT schema element was found in the traversal
                    return false;
                }
                foreach (XmlNode child in node.ChildNodes) {
                    que.Enqueue(child);
                }
            }
            return true;
        }

        // This function returns true if all child nodes in the passed-in node are in the user namespace
        private bool IsPureUserNodes(XmlNode node) {
            // A node with no children counts as not pure, so data binding never removes an empty
            // node.
            if (node.ChildNodes == null || node.ChildNodes.Count == 0) {
                return false;
            }

            // check if all child nodes are in the user namespace
            bool rc = true;
            foreach (XmlNode child in node.ChildNodes) {
                string ns = child.NamespaceURI;
                // do not fail due to whitespace nodes
                rc = rc && ((child.NodeType == XmlNodeType.Whitespace) ||
                            (child.NodeType == XmlNodeType.SignificantWhitespace) ||
                            (child.NodeType == XmlNodeType.Element && m_userns.Contains(ns)));
            }
            return rc;
        }

        /// <summary>
        /// A paragraph or table ends the climb, so a template never takes in more than the one
        /// paragraph or table around its node.
        /// </summary>
        private bool IsSlurpingBoundary(XmlNode node) {
            string localName = node.LocalName;
            return node.NamespaceURI.Equals(Wml2xslt.WordSchema) &&
                   (localName.Equals("p") || localName.Equals("tbl"));
        }

        /// <summary>
        /// Text inside w:binData is embedded binary data and must not become a mixed-content
        /// template.
        /// </summary>
        private bool IsUserTextNode(XmlNode node) {
            return node.NodeType == XmlNodeType.Text && node.ParentNode != null &&
                   (!node.ParentNode.NamespaceURI.Equals(Wml2xslt.WordSchema) ||
                    !node.ParentNode.LocalName.Equals("binData"));
        }

        public bool LoadFile(XmlReader s) {
            try {
                m_doc.PreserveWhitespace = false;
                m_doc.Load(s);
                m_nsmgr = new XmlNamespaceManager(m_doc.NameTable);
            }
            catch (Exception e) {
                throw new FileLoadException(e.Message);
            }
            return true;
        }

        public bool LoadFile() {
            try {
                m_doc.PreserveWhitespace = false;
                m_doc.Load(m_options.InFile);
                m_nsmgr = new XmlNamespaceManager(m_doc.NameTable);
            }
            catch (Exception e) {
                throw new FileLoadException(e.Message);
            }
            return true;
        }

        // PopulateGuide: inserts the value-of directives within an <xsl:template> element
        //	(see: CreateTemplates())
        private void PopulateGuide(XmlNode guide, string xpathToHere, ArrayList templates) {
            // Check to see if there are only formatting nodes remaining in the primitive node, if so, 
            // break out of PopulateGuide and CreateTemplates, and generate a value-of tag from the 
            // text of the node, which is the last element in a guide object

            if (IsLeafInUserNamespace(guide)) {
                // Insert value-of directive at the end; no need to explicitly add a label
                bool oneText;
                XmlNode frontw_r = GetFirstText(guide, true, out oneText);

                if (!oneText) {
                    WarnUser("Warning: Text node contains multiple types of formatting.",
                             "Warning: Text located in the following XPath contains multiple types of formatting. The resulting XSL transform will apply only the first type of formatting encountered in that node.",
                             xpathToHere, guide.Name);
                }
                if (frontw_r != null) {
                    XmlElement valueOfNode = m_doc.CreateElement(XSLTVALUEOF, Wml2xslt.XsltSchema);
                    valueOfNode.SetAttribute(XSLTSELECT, XSLTDOT);
                    // clean up children
                    foreach (XmlNode node in frontw_r.ChildNodes) {
                        frontw_r.RemoveChild(node);
                    }
                    frontw_r.AppendChild(valueOfNode);
                }
            }
            else {
                PopulateGuideNonLeaf(guide, xpathToHere, templates);
            }
        }

        /// <summary>
        /// Goes through the guide depth first. User children are grouped by path and templated; raw
        /// text gets text() templates in mixed-content mode; anything else is searched further.
        /// </summary>
        private void PopulateGuideNonLeaf(XmlNode guide, string xpathToHere, ArrayList templates) {
            // Depth first search to select first <w:t>, print a value-of statement and
            //   remove the run's siblings
            Stack stk = new Stack();
            Hashtable selectHash = new Hashtable();
            XmlNode node = guide;
            bool gotText = false;
            // the grabNodesToTemplate comes into play when we add a node/file and the data binding flag is on
            //     this hash table makes sure that in each group of nodes to be templated, only one node needs to
            //     contain a ^t binding for the template to be created
            Hashtable nodeXPathsToTemplateHash = new Hashtable();

            // insert child nodes
            for (int i = node.ChildNodes.Count - 1; i >= 0; i--) {
                stk.Push(node.ChildNodes[i]);
            }

            while (stk.Count > 0) {
                node = (XmlNode) stk.Pop();
                if (m_userns.Contains(node.NamespaceURI)) {
                    // Element is in user NS
                    // Get all the bind tag names (BoundNodes)  as select statements and remove those 
                    // from the guide XML tree
                    string newXpathToHere = xpathToHere + "/" + node.Name;
                    ArrayList nodesToTemplate = new ArrayList();
                    foreach (string toDel in GrabNodesToTemplate(node, newXpathToHere, nodesToTemplate)) {
                        // true in this hash means the path was gathered as a removed node, false
                        // means it was templated; finding the other kind means instances are split
                        // up, and this exits unless AlwaysGenerateXSLT is set.
                        if (nodeXPathsToTemplateHash.Contains(toDel)) {
                            if ((bool) nodeXPathsToTemplateHash[toDel] == false) {
                                WarnUser(
                                         "Warning: All instances of nodes used in data binding mode must not be separated by text or other content. ",
                                         "The resulting XSL transform may not result in a well-formed WordprocessingML document. ",
                                         xpathToHere, null);
                                if (!m_options.AlwaysGenerateXSLT) {
                                    // vaguely dirty, but we're not using threads or anything, so it's ok
                                    Environment.Exit(1);
                                }
                            }
                        }
                        else {
                            nodeXPathsToTemplateHash.Add(toDel, true);
                        }
                    }

                    foreach (toTemplate node2template in nodesToTemplate) {
                        ArrayList fullstuff = null;
                        XmlNode namedNode = node2template.node;

                        if (nodeXPathsToTemplateHash.Contains(node2template.xpathToThisNode)) {
                            if ((bool) nodeXPathsToTemplateHash[node2template.xpathToThisNode]) {
                                WarnUser(
                                         "Warning: All instances of nodes used in data binding mode must not be separated by text or other content. ",
                                         "The resulting XSL transform may not result in a well-formed WordprocessingML document. ",
                                         xpathToHere, null);
                                if (!m_options.AlwaysGenerateXSLT) {
                                    // vaguely dirty, but we're not using threads or anything, so it's ok
                                    Environment.Exit(1);
                                }
                            }
                        }
                        else {
                            nodeXPathsToTemplateHash.Add(node2template.xpathToThisNode, false);
                        }

                        // temporary xpath with namespace --> temporary xpath without namespace
                        //   used as key for seen templates hash table
                        string temporarytmpxpath = node2template.xpathToThisNode + "{" + namedNode.NamespaceURI + "}" +
                                                   namedNode.LocalName;

                        if (selectHash.Contains(temporarytmpxpath)) {
                            fullstuff = (ArrayList) selectHash[temporarytmpxpath];
                        }
                        else {
                            fullstuff = new ArrayList();
                            selectHash.Add(temporarytmpxpath, fullstuff);
                        }

                        fullstuff.Add(node2template);
                    }
                }
                else if (m_options.MixedContent && IsUserTextNode(node)) {
                    // create template with match = xpathToHere/text() and with the text itself
                    XmlNode newtemplate = CreateTextTemplate(node, xpathToHere + "/text()");
                    if (newtemplate != null) {
                        templates.Add(newtemplate);
                    }
                    gotText = true;
                }
                else {
                    // insert child nodes
                    for (int k = node.ChildNodes.Count - 1; k >= 0; k--) {
                        stk.Push(node.ChildNodes[k]);
                    }
                }
            }

            // make sure mixed content is supported
            if (m_options.MixedContent && !gotText) {
                XmlNode firstpara = SelectSingleNodeNoFail(guide, "w:p", GetWordSpecificNSMgr());
                if (firstpara == null) {
                    firstpara = m_doc.CreateElement("w:p", Wml2xslt.WordSchema);
                    guide.AppendChild(firstpara);
                }

                Debug.Assert(firstpara != null, "couldn't find or create a para!");
                XmlNode newtemplate = CreateTextTemplate(AddTempTR(firstpara), xpathToHere + "/text()");

                if (newtemplate != null) {
                    templates.Add(newtemplate);
                }
            }

            foreach (ArrayList selectArray in selectHash.Values) {
                int count = selectArray.Count;
                // Sibling groups of two or more get positions. Example with three: [1], [2],
                // [position() >= 3], so extra data elements reuse the last template.
                bool reqPosition = count > 1;
                // instead of searching far at which point we specialize with [1], we decide here to specialize with
                // the [last()] form, so that we always get the correct position
                // if there are at least two nodes that have to be templated that are at the same level
                // right here. If there is only one node, we can keep the regular template intact
                for (int i = 1; i <= count; i++) {
                    //only allow one template for reusablesections with same name, no duplicates
                    toTemplate t = (toTemplate) selectArray[i - 1];
                    XmlNode newnode = t.node;
                    string newxpath = t.xpathToThisNode;
                    string newselect = t.selectOfThisNode;
                    if (reqPosition) {
                        // for positions > 1, use a special [position() >= count] form
                        newxpath = newxpath + "[" + (i < count ? "" : "position() >= ") + i + "]";
                        newselect = newselect + "[" + (i < count ? "" : "position() >= ") + i + "]";
                    }
                    templates.AddRange(CreateTemplates(newnode, newxpath, newselect));
                }
            }
        }

        /// <summary>
        /// Order matters: adjacent apply-templates are merged before templates are compared, and
        /// XPaths are simplified after the match unions are built.
        /// </summary>
        private void PostProcessTemplates(ArrayList templates) {
            PPMergeAdjacentApplyTemplates(templates);
            PPRemoveDuplicateTemplates(templates);
            PPSimplifyXPaths(templates);
        }

        // returns an array of arrays such that all
        // arrays in the buckets are mergable with
        // each other.
        private ArrayList PPCreateMergeBucket(ArrayList bucket) {
            ArrayList buckets = new ArrayList();

            foreach (XmlNode current in bucket) {
                // find a bucket that's mergable
                bool found = false;
                foreach (ArrayList candidate in buckets) {
                    if (ContentsMatch(current, (XmlNode) candidate[0], false)) {
                        candidate.Add(current);
                        found = true;
                        break;
                    }
                }

                if (!found) {
                    // we have to start a new bucket
                    ArrayList newBucket = new ArrayList();
                    newBucket.Add(current);
                    buckets.Add(newBucket);
                }
            }
            return buckets;
        }

        /// <summary>
        /// Unless ordering is asked for, every run of sibling apply-templates in a template is
        /// merged into one, so the data's own order drives the output. In mixed-content mode a
        /// failure exits unless AlwaysGenerateXSLT is set.
        /// </summary>
        private void PPMergeAdjacentApplyTemplates(ArrayList templates) {
            foreach (XmlNode template in templates) {
                // seed the order from the template is requested; stream otherwise
                object seedvalue =
                    m_options.SeedOrdered[GetNameFromTemplate(template)];
                bool ordered =
                    seedvalue != null ? (bool) seedvalue : false;

                int seen = 0, merges = 0;
                if (!ordered) {
                    // first, merge the adjacent apply-templates statements found at this level
                    // second, recursively find any adjacent apply-templates statements in any of its children
                    // #1: (note that this method has the side effect of invariance:
                    //   'number of apply-templates tags seen' = 'number merged' + 'number left' )
                    PPMergeForOneTemplate(template, ref seen, ref merges);
                    // Each merge takes away one apply-templates, so n seen with all merged gives
                    // n-1 merges; this counts across the whole template, including nested levels.
                    if (merges < seen - 1) {
                        // if we didn't merge ALL templates which needed merging
                        // (if we had n templates, then there should be n-1
                        // templates left (all merged))
                        if (m_options.MixedContent) {
                            // if this user was in mixed content but wasn't able to get stream ordering,
                            //  then we we have to halt their transform
                            WarnUser(
                                     "Error: Illegal content in seed document -- cannot use mixed content mode.",
                                     "Error: Static document content such as images and text boxes cannot be included in a seed document when mixed content mode is used",
                                     null, GetNameFromTemplate(template));
                            if (!m_options.AlwaysGenerateXSLT) {
                                Environment.Exit(1);
                            }
                        }
                        else if (seedvalue != null) {
                            // Warn the user if they specified 
                            WarnUser(
                                     "WARNING: could not enforce input ordering",
                                     "some templates could not be merged", null,
                                     GetNameFromTemplate(template));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Keeps the first template of a group of equal templates, with all their match patterns
        /// joined by '|', and takes the rest out of the list; groups of one are left alone.
        /// </summary>
        private void PPMergeBucket(ArrayList subBucket, ArrayList templates) {
            if (subBucket.Count >= 2) {
                XmlNode firstPick = (XmlNode) subBucket[0];
                string matches = "";

                for (int i = 0; i < subBucket.Count; i++) {
                    XmlNode curr = (XmlNode) subBucket[i];

                    // find out match string
                    matches += curr.Attributes.GetNamedItem("match", "").Value;

                    if (i != subBucket.Count - 1) {
                        matches += "|";
                    }

                    // remove this node
                    templates.Remove(subBucket[i]);
                }

                // readjust the match string
                firstPick.Attributes.GetNamedItem("match", "").Value = matches;
                // add back in the node, now with its 
                // matches updated to account for the netnew union
                templates.Add(firstPick);
            }
        }

        /// <summary>
        /// Each apply-templates whose last element sibling before it is also an apply-templates
        /// takes in that sibling's select and removes the sibling, so a chain of them becomes one.
        /// </summary>
        private void PPMergeForOneTemplate(XmlNode template, ref int seen, ref int merges) {
            // find the first element node that is NOT a text node for backwards iteration
            // check to make sure we haven't broken document well-formedness (if we've gone up all the tree to the root)
            // for each one, check the previous sibling, continuing along the way until we run into a non-Element node
            foreach (XmlNode node in template.ChildNodes) {
                if (IsApplyTemplates(node)) {
                    // we got a match! this is either the first ({}, {A}) or the second va-multiple
                    seen++;
                    XmlNode prev = node;
                    do {
                        prev = prev.PreviousSibling;
                    } while (prev != null &&
                             !(prev.NodeType == XmlNodeType.Element));

                    if (prev != null && IsApplyTemplates(prev)) {
                        // seen applytemplates, i.e. we should now have a ({A}, A)
                        // Add the match to the node BEFORE, i.e. the A, and now we'll have
                        // ({AA}) pretty much like we wanted in the first place :)
                        merges++;
                        XmlNode prevselect = prev.Attributes.GetNamedItem(XSLTSELECT);
                        XmlNode currselect = node.Attributes.GetNamedItem(XSLTSELECT);

                        prev.ParentNode.RemoveChild(prev);
                        currselect.Value = AddMatchIfNew(prevselect.Value, currselect.Value);
                    }
                }
                else {
                    // speculatively recursive specialization on non-text children (only recurse when we need to)
                    PPMergeForOneTemplate(node, ref seen, ref merges);
                }
            }
        }

        /// <summary>
        /// Groups templates by the last step of their match with its trailing position removed,
        /// then merges templates in a group whose contents match.
        /// </summary>
        private void PPRemoveDuplicateTemplates(ArrayList templates) {
            Hashtable buckets =
                new Hashtable();

            // put each node into a bucket, using the match
            // in the template as the search
            foreach (XmlNode template in templates) {
                string match =
                    RemoveSpecializationFromXPath(GetNameFromTemplate(template));
                if (match != null) {
                    ArrayList temp;
                    if (!buckets.Contains(match)) {
                        // put the node in a new bucket bucket
                        temp = new ArrayList();
                        temp.Add(template);
                        buckets.Add(match, temp);
                    }
                    else {
                        // put it into the existing replacement bucket
                        ((ArrayList) buckets[match]).Add(template);
                    }
                }
            }

            // now we need to merge each of the sub-buckets and decide which
            // templates to keep. also, update each template we keep with
            // a union of its match and any matches it aquires
            // if all is the same, keep the first one, and update its match statement
            foreach (string key in buckets.Keys) {
                // Templates with different match names are never merged, even if their bodies are
                // the same.
                foreach (ArrayList subBucket in
                    PPCreateMergeBucket((ArrayList) buckets[key])) {
                    PPMergeBucket(subBucket, templates);
                }
            }
        }

        /// <summary>
        /// Rewrites every match, and every select on apply-templates, into its shortest union form.
        /// </summary>
        private void PPSimplifyXPaths(ArrayList templates) {
            foreach (XmlNode template in templates) {
                XmlNode matchAtt =
                    template.Attributes.GetNamedItem("match", "");
                if (matchAtt == null) {
                    Debug.Assert(false, "template with no match");
                }
                else {
                    matchAtt.Value = SimplifyXPath(matchAtt.Value);
                    template.Attributes.SetNamedItem(matchAtt);

                    PPSimplifyXPathsOfApplyTemplates(template);
                }
            }
        }

        private void PPSimplifyXPathsOfApplyTemplates(XmlNode template) {
            foreach (XmlNode child in template.ChildNodes) {
                if (IsApplyTemplates(child)) {
                    XmlNode select =
                        child.Attributes.GetNamedItem(XSLTSELECT, "");
                    if (select == null) {
                        Debug.Assert(false, "apply-template with no select");
                    }
                    else {
                        select.Value = SimplifyXPath(select.Value);
                        child.Attributes.SetNamedItem(select);
                    }
                }
                else {
                    PPSimplifyXPathsOfApplyTemplates(child);
                }
            }
        }

        // This is the biggie!

        // PrepareXslt(): Called to generate an XSL stylesheet from a given XML source document
        //
        // Parameters
        //		*	xmlDoc (XmlDocument)							Source XML document to generate XSL stylesheet from
        // 
        // Return Value
        //		*	bool											True if successful, false if not
        public bool PrepareXslt() {
            XmlNode WordDocument = m_doc.DocumentElement;

            // Add basic stuff like: 
            //
            // <xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
            //		(namespace declarations go here)
            //		<xsl:output method="xml" encoding="UTF-8" standalone="yes" />
            //		<xsl:template match="/">
            //			{generated by the app: the entire WordprocessingML-XSLT stylesheet}
            //
            //			(WordprocessingML entities go here)  
            //
            //		</xsl:template>  
            // </xsl:stylesheet>

            // Create the basic XML document
            // xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
            XmlElement XslOutput = m_doc.CreateElement("xsl:output", Wml2xslt.XsltSchema);
            XslOutput.SetAttribute("method", "xml");
            XslOutput.SetAttribute("encoding", "UTF-8");
            XslOutput.SetAttribute("standalone", "yes");

            // Create the wrapper xsl:template node (to contain everything)
            // <xsl:template match="/">
            XmlElement XslTemplate = m_doc.CreateElement("xsl:template", Wml2xslt.XsltSchema);
            XslTemplate.SetAttribute("match", "/");

            //put all XML processing instructions in the xsl template, plus code to write them again
            HandleProcessingInstructions(XslTemplate);

            // insert the root node in the template
            XslTemplate.AppendChild(WordDocument);

            // Create stylesheet element 
            // <xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
            m_StyleSheet = m_doc.CreateElement("xsl:stylesheet", Wml2xslt.XsltSchema);
            m_StyleSheet.SetAttribute("version", "1.0");
            m_StyleSheet.SetAttribute("xmlns:xsl", Wml2xslt.XsltSchema);
            // Add namespace declarations
            if (!HandleNamespaces(m_StyleSheet, WordDocument)) {
                return false;
            }

            // Insert an <xsl:output> element
            // <xsl:output method="xml" encoding="UTF-8" standalone="yes" />
            m_StyleSheet.AppendChild(XslOutput);
            // Insert the <xsl:template> element into the root <xsl:stylesheet> element
            m_StyleSheet.AppendChild(XslTemplate);
            // The stylesheet can become the document element only because the old root element was
            // moved into XslTemplate above.
            m_doc.AppendChild(m_StyleSheet);

            // Add DocPr elements
            //		Strip unwanted tags like <w:smarttags> and <aml:annotation>; we do not process them, as then 
            //		many of them showed up as the default tags that WordXP adds. Possible of the two strip options 
            //		above, we went with the one that didn't include these tags at all in the WSML, and privileged 
            //		U.I. ease-of-use on the XSLT -> WSML conversion side to the WSML -> XSLT conversion.

            StripUnwantedTags(WordDocument);

            // after we've removed the extraneous tags, we can grab the user root by traversing the namespaces
            SetRootUserNode();
            if (m_UserRoot == null) {
                Console.WriteLine("No XML markup found.");
                return false;
            }

            AddDocPrElements(WordDocument);

            // enclose texts in xsl:text elements, so we don't lose whitespace or newlines
            ProtectTextRanges(WordDocument);

            return true;
        }

        /// <summary>
        /// Wraps every w:t's content in xsl:text, so its whitespace survives in the stylesheet, and
        /// puts a significant space in front of each w:t.
        /// </summary>
        private void ProtectTextRanges(XmlNode rootNode) {
            XmlNamespaceManager namespaceManager =
                GetWordSpecificNSMgr();

            // Select <w:t> nodes
            XmlNodeList textnodes = SelectNodesNoFail(rootNode, "//w:t", namespaceManager);
            if (textnodes != null) {
                foreach (XmlNode node in textnodes) {
                    XmlElement disable = m_doc.CreateElement(XSLTTEXT, Wml2xslt.XsltSchema);
                    if (node.ChildNodes != null) {
                        // Moving children while their own live list is looped over may skip every
                        // other child, so some may stay outside xsl:text.
                        foreach (XmlNode child in node.ChildNodes) {
                            disable.AppendChild(child);
                        }
                        node.AppendChild(disable);
                        // make a space up first (see XSL 'text' spec.)
                        // be sure to space AFTER the full text tag
                        node.ParentNode.InsertBefore(
                                                     m_doc.CreateSignificantWhitespace(" "), node);
                    }
                }
            }
        }

        /// <summary>
        /// Removes matching elements but keeps their children in their place; it repeats until the
        /// XPath finds nothing, so nested matches are handled too.
        /// </summary>
        private void RemoveAndPromoteChildren(XmlNode rootNode, string xpathToRemove, string description,
                                              string warningMessage, XmlNamespaceManager nsmgr) {
            while (true) {
                XmlNodeList removelist =
                    SelectNodesNoFail(rootNode, xpathToRemove, nsmgr);
                if (removelist == null || removelist.Count == 0) {
                    break;
                }

                foreach (XmlNode doomed in removelist) {
                    if (warningMessage != null) {
                        WarnUser("Warning: " + description + " will be removed.",
                                 warningMessage, null, doomed.Name);
                    }

                    foreach (XmlNode saved in doomed.ChildNodes) {
                        // Children are inserted as deep copies, because the original children go
                        // away with their parent when it is removed.
                        doomed.ParentNode.InsertBefore(saved.CloneNode(true), doomed);
                    }

                    doomed.ParentNode.RemoveChild(doomed);
                }
            }
        }

        private void RemoveElements(XmlNode rootNode, string xpathToRemove, string description, string warningMessage,
                                    XmlNamespaceManager nsmgr) {
            XmlNodeList removelist =
                SelectNodesNoFail(rootNode, xpathToRemove, nsmgr);

            if (removelist != null) {
                foreach (XmlNode doomed in removelist) {
                    if (warningMessage != null) {
                        WarnUser("Warning: " + description + " will be removed.",
                                 warningMessage, null, doomed.Name);
                    }
                    doomed.ParentNode.RemoveChild(doomed);
                }
            }
        }

        /// <summary>
        /// Removes a trailing [..] only when it sits after the last '/'; "/a[1]/b" is left as it is
        /// and "/a/b[2]" becomes "/a/b".
        /// </summary>
        private string RemoveSpecializationFromXPath(string XPath) {
            if (XPath == null) {
                return null;
            }

            int idx = XPath.LastIndexOf('[');
            if (idx > -1 && idx > XPath.LastIndexOf('/')) {
                XPath = XPath.Substring(0, idx);
            }
            return XPath;
        }

        /// <summary>
        /// Like the overload above, but also returns the removed predicate, or "" when there is
        /// none.
        /// </summary>
        private string RemoveSpecializationFromXPath(string XPath, out string spec) {
            if (XPath == null) {
                spec = null;
                return null;
            }

            int idx = XPath.LastIndexOf('[');
            if (idx > -1 && idx > XPath.LastIndexOf('/')) {
                spec = XPath.Substring(idx);
                return XPath.Substring(0, idx);
            }
            else {
                spec = "";
                return XPath;
            }
        }

        // modifies the node's parent in-place
        private XmlElement ReplaceWithApplyTemplatesSelect(XmlNode node, string select) {
            // Create an apply-templates element, insert before the <w:t> element (applied to comments?)
            XmlElement XslApplyTemplate =
                m_doc.CreateElement("xsl:apply-templates", Wml2xslt.XsltSchema);
            if (select != null && select.Length > 0) {
                XslApplyTemplate.SetAttribute(XSLTSELECT, null, select);
            }

            // node must have a parent; the apply-templates element takes its place there.
            node.ParentNode.ReplaceChild(XslApplyTemplate, node);
            return XslApplyTemplate;
        }

        private Hashtable SelectNamespace(Hashtable usernamespaces, ArrayList docnamespaces) {
            Hashtable newusernamespaces =
                new Hashtable();

            foreach (string ns in docnamespaces) {
                NamespaceItem item = new NamespaceItem(ns);
                newusernamespaces.Add(item.Namespace, null);
            }

            return newusernamespaces;
        }

        /// <summary>
        /// Returns null on a bad XPath rather than throwing, so callers need to check for null.
        /// </summary>
        private XmlNodeList SelectNodesNoFail(XmlNode node, string xpath, XmlNamespaceManager nsmgr) {
            XmlNodeList result = null;

            try {
                result = node.SelectNodes(xpath, nsmgr);
            }
            catch (XPathException) {
                // We expect an xpath error to occur thrice. Otherwise, it could break the textboxes
                // or comments. However, this bad xpath expression is not vital to the operation of 
                // the app, so we just keep plowing forward (sort of like nothing ever happened...)
                Debug.Assert(false,
                             "Bad xpath expression passed to SelectNodesNoFail:" + xpath);
            }

            return result;
        }

        private XmlNode SelectSingleNodeNoFail(XmlNode node, string xpath, XmlNamespaceManager nsmgr) {
            XmlNode result = null;

            try {
                result = node.SelectSingleNode(xpath, nsmgr);
            }
            catch (XPathException) {
                // We expect an xpath error to occur thrice. Otherwise, it could break the textboxes
                // or comments. However, this bad xpath expression is not vital to the operation of 
                // the app, so we just keep plowing forward (sort of like nothing ever happened...)
                Debug.Assert(false,
                             "Bad xpath expression passed to SelectSingleNodeNoFail:" +
                             xpath);
            }

            return result;
        }

        // Find the beginning of the user root namespaces as the root node of our template (for document)
        private void SetRootUserNode() {
            try {
                // The first element in document order that is in a chosen user namespace becomes
                // the root; this needs m_nsuris from HandleNamespaces.
                m_UserRoot = m_doc.SelectSingleNode("//*[" + m_nsuris + "]", m_nsmgr);
            }
            catch (XPathException) {
                Debug.Assert(false, "bad xpath expression", "//*[" + m_nsuris + "]");
            }
        }

        /// <summary>
        /// Groups union terms by their path, removes duplicate predicates, and merges position runs
        /// into tails. Example: "/a/b[1]|/a/b[2]|/a/b[position() &gt;= 3]" becomes "/a/b". The
        /// order of the terms follows Hashtable order, not input order.
        /// </summary>
        private string SimplifyXPath(string xpath) {
            string[] templates = xpath.Split('|');

            // first-stage - combine all the specializations of all the element names
            Hashtable withspec = new Hashtable();

            foreach (string template in templates) {
                string spec;
                string name =
                    RemoveSpecializationFromXPath(template.Trim(), out spec).
                        Trim();

                ArrayList aggregate;
                if (withspec.Contains(name)) {
                    aggregate = (ArrayList) withspec[name];
                }
                else {
                    aggregate = new ArrayList();
                    withspec.Add(name, aggregate);
                }

                if (!aggregate.Contains(spec)) {
                    aggregate.Add(spec);
                }
            }

            // second-phase - try to combine pairs of specializations with differences
            // concentrated in the first n elements. Then give [position >= n].
            // for this to be OK, all the other element names should be
            // independently unique
            string newMatch = "";
            foreach (string basePath in withspec.Keys) {
                ArrayList specializations =
                    (ArrayList) withspec[basePath];
                CombinePaths(basePath, specializations);

                foreach (string spec in specializations) {
                    newMatch += "|" + basePath + spec;
                }
            }

            return newMatch.Substring(1);
        }

        private void StripUnwantedTags(XmlNode node) {
            XmlNamespaceManager namespaceManager =
                GetWordSpecificNSMgr();

            // Find smart tags and strip them 
            RemoveAndPromoteChildren(node, "//*[@w:st='on']", "smarttags",
                                     "Warning: The following item may result in a WordprocessingML document that is not well-formed: smarttags. The item will be removed from the resulting XSL transform",
                                     namespaceManager);

            // Find aml:annotation and strip
            RemoveElements(node, "//aml:*[not(ancestor::aml:*)]", "annotations/comments",
                           "Warning: The following item may result in a WordprocessingML document that is not well-formed: annotations/comments. The item will be removed from the resulting XSL transform",
                           namespaceManager);

            // Find w:proofErr and strip just because we can
            RemoveElements(node, "//w:proofErr", "proof errors", null,
                           namespaceManager);
        }

        /// <summary>
        /// In verbose mode every warning is printed with details; otherwise each title is printed
        /// only once.
        /// </summary>
        private void WarnUser(string title, string longMessage, string xpath, string nodeName) {
            Debug.Assert(title != null, "warning message with a null title");
            if (m_options.Verbose) {
                Console.WriteLine(title);
                Console.WriteLine(longMessage);
                if (nodeName != null) {
                    Console.WriteLine("At node {0}", nodeName);
                }
                if (xpath != null) {
                    Console.WriteLine("At XPath: {0}", xpath);
                }
            }
            else if (!m_seenWarnings.Contains(title)) {
                Console.WriteLine(title);
                // check and make sure we don't warn more than once
                m_seenWarnings.Add(title);
            }
        }

        public bool WriteFile() {
            try {
                m_doc.Save(m_options.OutFile);
            }
            catch (Exception e) {
                Console.WriteLine(e.Message);
                return false;
            }
            return true;
        }

        public bool WriteFile(XmlWriter w) {
            try {
                m_doc.Save(w);
            }
            catch (Exception e) {
                Console.WriteLine(e.Message);
                return false;
            }
            return true;
        }

        private class toTemplate {
            public XmlNode node;
            public string selectOfThisNode;
            public string xpathToThisNode;
        }

        public class NamespaceItem {
            private string m_displayname;
            private string m_namespace;

            public NamespaceItem(string ns) {
                m_displayname = m_namespace = ns;
                string prefix = "";
                // prefix is always "", so the display name is always just the namespace.
                if (prefix != null && !prefix.Equals("")) {
                    m_displayname += " (" + prefix + ")";
                }
            }

            public override string ToString() {
                return m_displayname;
            }

            public string Namespace {
                get { return m_namespace; }
            }
        }

        private struct MatchPair {
            public XmlNode template, applyTemplate;
        }
    }
}
