/*
 * Drives a Word instance through COM interop and ties it to the report engine. InitWord starts
 * Word once and adds a command bar whose Open, Save and Generate buttons call into the engine.
 * Generate writes the engine's Word bytes to tmp.doc, Open loads word.xml after engine.GetWml
 * succeeds, and both then go through LoadDocument. Save writes the active document to word.xml as
 * Word XML and copies that text into engine.wml. LoadDocument closes the open documents, creates a
 * document from the file, registers the engine's XML schema and sets the XML view. OnQuit clears
 * wd, so InitWord must run again before LoadDocument can work.
 */
using System;
using System.Reflection;
using System.Threading;
using System.IO;
using WordReportGenerator.Properties;
using System.Windows.Forms;

using Word = Microsoft.Office.Interop.Word;
using Office = Microsoft.Office.Core;

namespace WordReportGenerator
{
	class WordApp
	{
		private VELLATROEngine engine;
		private ManualResetEvent m_EventStopThread;
		private ManualResetEvent m_EventThreadStopped;
		public DelegateLoadDocument m_DelegateLoadDocument;

		private Word.Document document;
		public Office.CommandBars oCommandBars;
		public Office.CommandBar AddInCommandBar;

		public Office.CommandBarButton AddInOpen;
		public Office.CommandBarButton AddInSave;
		public Office.CommandBarButton AddInGenerate;

		private Word.ApplicationClass wd = null;
		private object missing = System.Reflection.Missing.Value;

		public WordApp(ref object value)
		{
			// value must be a VELLATROEngine, because LoadDocument and all three button handlers
			// dereference engine.
			if (value is VELLATROEngine) engine = (VELLATROEngine)value;
			// Wraps LoadDocument so other code can invoke it through a delegate.
			m_DelegateLoadDocument = new DelegateLoadDocument(LoadDocument);
			m_EventStopThread = new ManualResetEvent(false);
			m_EventThreadStopped = new ManualResetEvent(false);
		}

		/// <summary>
		/// Starts Word once, hooks its Quit event and adds the program's command bar with the Open,
		/// Save and Generate buttons.
		/// </summary>
		public void InitWord()
		{
			if (wd == null)
			{
				// The null check lets InitWord start Word again after OnQuit has cleared wd.
				wd = new Word.ApplicationClass();
				((Word.ApplicationEvents4_Event)wd).Quit += new Word.ApplicationEvents4_QuitEventHandler(OnQuit);

				oCommandBars = wd.CommandBars;
				// The bar is added as temporary (last argument true).
				AddInCommandBar = oCommandBars.Add("WordReportGenerator", Office.MsoBarPosition.msoBarTop, false, true);
				AddInCommandBar.Visible = true;

				AddInOpen = (Office.CommandBarButton)AddInCommandBar.Controls.Add(Office.MsoControlType.msoControlButton, missing, missing, missing, true);
				AddInOpen.Caption = "Open";
				AddInOpen.Click += new Office._CommandBarButtonEvents_ClickEventHandler(AddInOpen_click);

				AddInSave = (Office.CommandBarButton)AddInCommandBar.Controls.Add(Office.MsoControlType.msoControlButton, missing, missing, missing, true);
				AddInSave.Caption = "Save";
				AddInSave.Click += new Office._CommandBarButtonEvents_ClickEventHandler(AddInSave_click);

				AddInGenerate = (Office.CommandBarButton)AddInCommandBar.Controls.Add(Office.MsoControlType.msoControlButton, missing, missing, missing, true);
				AddInGenerate.Caption = "Generate";
				AddInGenerate.Click += new Office._CommandBarButtonEvents_ClickEventHandler(AddInGenerate_click);
			}
		}

		private void OnQuit()
		{
			wd = null;
		}

		public void LoadDocument(string t_filename, bool isXml)
		{
			// This local null shadows the Missing.Value field for the Close call below.
			object missing = null;
			if (document != null)
			{
				try
				{
					// Documents.Close closes every open document, not only the last one loaded;
					// any error, for example after Word has quit, is ignored.
					wd.Documents.Close(ref missing, ref missing, ref missing);
				}
				catch
				{
				}
			}

			object filename = t_filename;
			object newTemplate = false;
			// With documentType 0 and the file passed as template, Documents.Add opens a new
			// document built from the file rather than the file itself.
			object documentType = 0;
			object visible = true;
			try
			{
				if (wd == null)
				{
					// Each failure below is shown as a message and ends the load before Word is
					// made visible.
					throw new WordInstanceException();
				}
				if (wd.Documents == null)
				{
					throw new DocumentInstanceException();
				}
				if (wd != null && wd.Documents != null)
				{
					document = wd.Documents.Add(ref filename, ref newTemplate, ref documentType, ref visible);
				}
				if (document == null)
				{
					throw new ValidDocumentException();
				}
			}
			catch (Exception e)
			{
				MessageBox.Show(e.Message);
				return;
			}

			object bstrNamespace = engine.xmlSchemaName;
			object bstrPrefix = engine.xmlSchemaAlias;
			// The schema file is expected in VELLATRO._path under xmlSchemaFileName with an .xsd
			// extension.
			object bstrURL = VELLATRO._path + "//" + engine.xmlSchemaFileName + ".xsd";
			object SchemaRef = wd.ActiveDocument;
			try
			{
				if (wd.XMLNamespaces.Count > 0)
				{
					foreach (Word.XMLNamespace root in wd.XMLNamespaces)
					{
						// remove the old namespace of this schema before it is added again
						if (engine.isupdate && root.URI == engine.xmlSchemaName && root.get_Alias(true) == engine.xmlSchemaAlias) root.Delete();
					}
				}
				// The schema is added only when all three names are set and an update is pending;
				// the finally clears isupdate, so a failed Add is not retried on the next load.
				if (engine.xmlSchemaName != "" && engine.xmlSchemaAlias != "" && engine.xmlSchemaFileName != "")
				{
					if (engine.isupdate)
					{
						try
						{
							wd.ActiveDocument.XMLSchemaReferences.Add(ref bstrNamespace, ref bstrPrefix, ref bstrURL, true);
						}
						catch (Exception e)
						{
							MessageBox.Show(e.Message);
						}
						finally
						{
							engine.isupdate = false;
						}
					}
				}
				// attach the schema namespace to the active document
				foreach (Word.XMLNamespace root in wd.XMLNamespaces)
				{
					// Every namespace whose alias matches the engine's is attached, whether it was
					// just added or was already registered.
					if (root.get_Alias(true) == engine.xmlSchemaAlias) root.AttachToDocument(ref SchemaRef);
				}
				// ShowXMLMarkup takes an int, so the bool becomes 1 or 0.
				wd.ActiveWindow.View.ShowXMLMarkup = isXml ? 1 : 0;
				wd.ActiveDocument.XMLSchemaReferences.AllowSaveAsXMLWithoutValidation = true;
				wd.TaskPanes[Word.WdTaskPanes.wdTaskPaneXMLStructure].Visible = isXml;
			}
			catch (Exception e)
			{
				MessageBox.Show(e.Message);
			}
			// Word is shown even when a schema step failed and was reported above.
			wd.Visible = true;
		}

		public void AddInGenerate_click(Office.CommandBarButton cmdBarbutton, ref bool cancel)
		{
			// Each step stops the report on failure; GetXslt runs only when the engine has no XSLT
			// yet.
			if (!engine.GetXml()) return;
			if (engine.xslt == string.Empty) if (!engine.GetXslt()) return;
			byte[] info = engine.GetWord();
			if (info == null) return;
			// Each generated report overwrites the same tmp.doc in VELLATRO._path.
			using (FileStream fs = new FileStream(VELLATRO._path + "//tmp.doc", FileMode.Create))
			{
				fs.Write(info, 0, info.Length);
			}
			// Loaded with the XML view on, so the generated tags are visible.
			LoadDocument(VELLATRO._path + "//tmp.doc", true);
		}

		public void AddInSave_click(Office.CommandBarButton cmdBarbutton, ref bool cancel)
		{
			// сохранить wml для мигрирования шаблона
			string wml = VELLATRO._path + "//word.xml";
			if (wd != null && wd.Application.Documents.Count > 0 && wd.Application.ActiveDocument != null)
			{
				try
				{
					// SaveAs makes word.xml the active document's file, so a later Open reloads
					// the same path.
					object format = Word.WdSaveFormat.wdFormatXML;
					object path = wml;
					wd.Application.ActiveDocument.SaveAs(ref path, ref format, ref missing,
							ref missing, ref missing, ref missing, ref missing, ref missing,
							ref missing, ref missing, ref missing, ref missing, ref missing,
							ref missing, ref missing, ref missing);
					// Word keeps the saved file open, so the read has to allow read/write sharing;
					// the StreamReader disposes the stream.
					FileStream fs = new FileStream(wml, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
					using (StreamReader sr = new StreamReader(fs))
					{
						engine.wml = sr.ReadToEnd();
					}
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message);
				}
			}
		}

		public void AddInOpen_click(Office.CommandBarButton cmdBarbutton, ref bool cancel)
		{
			if (!engine.GetWml()) return;
			LoadDocument(VELLATRO._path + "//word.xml", true);
		}
	}
}
