// Stand-in for Microsoft Word 2003 (Microsoft.Office.Interop.Word) without COM: a plain
// in-process application that holds each document as WordprocessingML (WordML) text. It has the
// members WordApp calls, with the names and signatures of Word's interop assembly, plus what a test
// uses to act as the person at Word: ApplicationClass.Running, Document.Content (read and edit the
// WordML) and the attached schema references (Count, enumeration, NamespaceURI, Location).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace Microsoft.Office.Interop.Word
{
	public enum WdSaveFormat
	{
		wdFormatXML = 11
	}

	public enum WdTaskPanes
	{
		wdTaskPaneXMLStructure = 5
	}

	public delegate void ApplicationEvents4_QuitEventHandler();

	public interface ApplicationEvents4_Event
	{
		event ApplicationEvents4_QuitEventHandler Quit;
	}

	/// <summary>
	/// A running Word. As in the interop assembly, the Quit event is reached through
	/// ApplicationEvents4_Event; this stand-in has no window to close, so it never quits.
	/// </summary>
	public class ApplicationClass : ApplicationEvents4_Event
	{
		/// <summary>
		/// The Word started last, or null.
		/// </summary>
		public static ApplicationClass Running { get; private set; }

		public ApplicationClass()
		{
			Documents = new Documents(this);
			XMLNamespaces = new XMLNamespaces();
			TaskPanes = new TaskPanes();
			CommandBars = new Microsoft.Office.Core.CommandBars();
			Running = this;
		}

		public Documents Documents { get; private set; }
		public Document ActiveDocument { get { return Documents.Active(); } }
		public ApplicationClass Application { get { return this; } }

		/// <summary>
		/// The Schema Library; this stand-in keeps one per application.
		/// </summary>
		public XMLNamespaces XMLNamespaces { get; private set; }

		/// <summary>
		/// The active document's window; with no document open it throws, as Word does.
		/// </summary>
		public Window ActiveWindow { get { return ActiveDocument.window; } }
		public TaskPanes TaskPanes { get; private set; }
		public bool Visible { get; set; }
		public Microsoft.Office.Core.CommandBars CommandBars { get; private set; }

		event ApplicationEvents4_QuitEventHandler ApplicationEvents4_Event.Quit
		{
			add { }
			remove { }
		}
	}

	public class Documents
	{
		private readonly ApplicationClass application;
		private readonly List<Document> open = new List<Document>();

		internal Documents(ApplicationClass application)
		{
			this.application = application;
		}

		public int Count { get { return open.Count; } }

		/// <summary>
		/// Creates a new document from the template file's text (a blank WordML document when no
		/// template is named) and makes it the active document.
		/// </summary>
		public Document Add(ref object Template, ref object NewTemplate, ref object DocumentType, ref object Visible)
		{
			string template = Template as string;
			string wordML = string.IsNullOrEmpty(template) ? Document.BlankWordML : File.ReadAllText(template).TrimEnd();
			Document document = new Document(application, wordML);
			open.Add(document);
			return document;
		}

		/// <summary>
		/// Closes all open documents without saving them.
		/// </summary>
		public void Close(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument)
		{
			open.Clear();
		}

		internal Document Active()
		{
			if (open.Count == 0) throw new COMException("This command is not available because no document is open.");
			return open[open.Count - 1];
		}
	}

	public class Document
	{
		internal const string BlankWordML = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
			+ "<?mso-application progid=\"Word.Document\"?>"
			+ "<w:wordDocument xmlns:w=\"http://schemas.microsoft.com/office/word/2003/wordml\"><w:body><w:p/></w:body></w:wordDocument>";

		internal readonly ApplicationClass application;
		internal readonly Window window = new Window();
		internal string wordML;

		internal Document(ApplicationClass application, string wordML)
		{
			this.application = application;
			this.wordML = wordML;
			XMLSchemaReferences = new XMLSchemaReferences(this);
		}

		public Range Content { get { return new Range(this); } }
		public XMLSchemaReferences XMLSchemaReferences { get; private set; }

		/// <summary>
		/// Writes the document's WordML text to FileName; only wdFormatXML is supported.
		/// </summary>
		public void SaveAs(ref object FileName, ref object FileFormat, ref object LockComments, ref object Password,
			ref object AddToRecentFiles, ref object WritePassword, ref object ReadOnlyRecommended,
			ref object EmbedTrueTypeFonts, ref object SaveNativePictureFormat, ref object SaveFormsData,
			ref object SaveAsAOCELetter, ref object Encoding, ref object InsertLineBreaks,
			ref object AllowSubstitutions, ref object LineEnding, ref object AddBiDiMarks)
		{
			if (FileFormat == null || FileFormat is Missing || Convert.ToInt32(FileFormat) != (int)WdSaveFormat.wdFormatXML)
			{
				throw new NotSupportedException("The Word stand-in saves only as WdSaveFormat.wdFormatXML.");
			}
			File.WriteAllText((string)FileName, wordML, new UTF8Encoding(false));
		}
	}

	/// <summary>
	/// The document's whole content (Document.Content).
	/// </summary>
	public class Range
	{
		private readonly Document document;

		internal Range(Document document)
		{
			this.document = document;
		}

		/// <summary>
		/// Replaces the content with the given WordML, as an edit in Word does.
		/// </summary>
		public void InsertXML(string XML, ref object Transform)
		{
			if (Transform != null && !(Transform is Missing)) throw new NotSupportedException("The Word stand-in applies no transform.");
			document.wordML = XML;
		}

		/// <summary>
		/// InsertXML with Transform omitted, as C# allows against the interop assembly.
		/// </summary>
		public void InsertXML(string XML)
		{
			object transform = Missing.Value;
			InsertXML(XML, ref transform);
		}

		/// <summary>
		/// The content's WordML text; DataOnly (the custom XML alone) is not supported.
		/// </summary>
		public string get_XML(bool DataOnly)
		{
			if (DataOnly) throw new NotSupportedException("The Word stand-in has no DataOnly XML.");
			return document.wordML;
		}
	}

	/// <summary>
	/// The schemas attached to one document.
	/// </summary>
	public class XMLSchemaReferences : IEnumerable
	{
		private readonly Document document;
		internal readonly List<XMLSchemaReference> attached = new List<XMLSchemaReference>();

		internal XMLSchemaReferences(Document document)
		{
			this.document = document;
		}

		public bool AllowSaveAsXMLWithoutValidation { get; set; }
		public int Count { get { return attached.Count; } }

		/// <summary>
		/// Puts the namespace into the Schema Library unless its URI is there already, and
		/// attaches it to the document.
		/// </summary>
		public XMLSchemaReference Add(ref object NamespaceURI, ref object Alias, ref object FileName, bool InstallForAllUsers)
		{
			string uri = NamespaceURI as string;
			XMLNamespace root = document.application.XMLNamespaces.items.Find(n => n.URI == uri);
			if (root == null)
			{
				root = new XMLNamespace(document.application, uri, Alias as string, FileName as string);
				document.application.XMLNamespaces.items.Add(root);
			}
			object target = document;
			root.AttachToDocument(ref target);
			return attached.Find(r => r.NamespaceURI == uri);
		}

		public IEnumerator GetEnumerator()
		{
			return attached.ToArray().GetEnumerator();
		}
	}

	public class XMLSchemaReference
	{
		internal XMLSchemaReference(string namespaceURI, string location)
		{
			NamespaceURI = namespaceURI;
			Location = location;
		}

		public string NamespaceURI { get; private set; }
		public string Location { get; private set; }
	}

	/// <summary>
	/// The Schema Library. It enumerates over a snapshot, so an XMLNamespace may be deleted
	/// while it is enumerated.
	/// </summary>
	public class XMLNamespaces : IEnumerable
	{
		internal readonly List<XMLNamespace> items = new List<XMLNamespace>();

		internal XMLNamespaces()
		{
		}

		public int Count { get { return items.Count; } }

		public IEnumerator GetEnumerator()
		{
			return items.ToArray().GetEnumerator();
		}
	}

	public class XMLNamespace
	{
		private readonly ApplicationClass application;
		private readonly string alias;
		private readonly string location;

		internal XMLNamespace(ApplicationClass application, string uri, string alias, string location)
		{
			this.application = application;
			URI = uri;
			this.alias = alias;
			this.location = location;
		}

		public string URI { get; private set; }

		public string get_Alias(bool AllUsers)
		{
			return alias;
		}

		/// <summary>
		/// Removes the namespace from the Schema Library.
		/// </summary>
		public void Delete()
		{
			application.XMLNamespaces.items.Remove(this);
		}

		public void AttachToDocument(ref object Document)
		{
			Microsoft.Office.Interop.Word.Document target = (Microsoft.Office.Interop.Word.Document)Document;
			if (!target.XMLSchemaReferences.attached.Exists(r => r.NamespaceURI == URI))
			{
				target.XMLSchemaReferences.attached.Add(new XMLSchemaReference(URI, location));
			}
		}
	}

	public class Window
	{
		public View View { get; private set; } = new View();
	}

	public class View
	{
		public int ShowXMLMarkup { get; set; }
	}

	public class TaskPanes
	{
		private readonly Dictionary<WdTaskPanes, TaskPane> panes = new Dictionary<WdTaskPanes, TaskPane>();

		public TaskPane this[WdTaskPanes Index]
		{
			get
			{
				TaskPane pane;
				if (!panes.TryGetValue(Index, out pane))
				{
					pane = new TaskPane();
					panes[Index] = pane;
				}
				return pane;
			}
		}
	}

	public class TaskPane
	{
		public bool Visible { get; set; }
	}
}
