using System;
using System.ComponentModel;
using System.Data;
using System.Drawing.Design;
using System.IO;
using System.Windows.Forms;
using Xunit;
using Word = Microsoft.Office.Interop.Word;
using Office = Microsoft.Office.Core;

namespace Tests
{
	using WordReportGenerator;

	/// <summary>
	/// The jobs from the window, as Main starts it and a person uses it.
	/// </summary>
	[Collection("db")]
	public class WindowTests : IDisposable
	{
		/// <summary>
		/// A SQLite query that returns a single value: an Orders element in the namespace used
		/// below, holding one Order per row (Id 1 with Ann, Id 2 with Bob), joined by group_concat
		/// with an empty separator.
		/// </summary>
		public const string Sql = "with ns(uri) as (select 'http://example.org/orders.xsd'), o(id, customer) as (values (1, 'Ann'), (2, 'Bob')) "
			+ "select '<Orders xmlns=\"' || uri || '\">' || group_concat('<Order><Id>' || id || '</Id><Customer>' || customer || '</Customer></Order>', '') || '</Orders>' from ns, o";
		/// <summary>
		/// A WordML document that maps the same namespace to ns0 and holds one Order with Id 0 and
		/// Customer Name; reports built from it are expected to repeat that Order for each row and
		/// drop the Name placeholder.
		/// </summary>
		public const string Template = "<?xml version=\"1.0\"?><w:wordDocument xmlns:w=\"http://schemas.microsoft.com/office/word/2003/wordml\" xmlns:ns0=\"http://example.org/orders.xsd\"><w:body>"
			+ "<ns0:Orders><w:p><w:r><w:t>Orders</w:t></w:r></w:p><ns0:Order><w:p><ns0:Id><w:r><w:t>0</w:t></w:r></ns0:Id><w:r><w:t>: </w:t></w:r>"
			+ "<ns0:Customer><w:r><w:t>Name</w:t></w:r></ns0:Customer></w:p></ns0:Order></ns0:Orders></w:body></w:wordDocument>";

		protected readonly Database db;
		protected readonly Screen screen = new Screen();
		protected VELLATRO form;
		protected VELLATROEngine engine;

		public WindowTests(Database db)
		{
			this.db = db;
			db.Sql("delete from kpd_wordreports");
			db.Sql("insert into kpd_wordreports (title, sql, xmlns, xmlalias, xmlfilename) values ('Orders', 'select 1', 'urn:old', 'old', 'old')");
			form = new VELLATRO();
			form.Show();
			engine = (VELLATROEngine)Screen.Field(form, "engine");
		}

		/// <summary>
		/// The value is set through the component model, as the property grid does, so the same
		/// setter runs as when a person edits it.
		/// </summary>
		protected void Set(string property, object value)
		{
			TypeDescriptor.GetProperties(engine)[property].SetValue(engine, value);
		}

		/// <summary>
		/// This reads the stored 'Orders' row, so a check sees only what was saved, not what the
		/// window holds.
		/// </summary>
		protected string Stored(string column)
		{
			return Convert.ToString(db.Sql("select " + column + " from kpd_wordreports where title = 'Orders'"));
		}

		int Count(string where)
		{
			return Convert.ToInt32(db.Sql("select count(*) from kpd_wordreports where " + where));
		}

		public void Dispose()
		{
			form.Dispose();
			screen.Dispose();
		}

		[Fact]
		public void OpenWindowShowsReports()
		{
			DataGridView gv = (DataGridView)Screen.Field(form, "gv");
			Assert.Equal("Orders", gv.Rows[0].Cells["Title"].Value);
			foreach (DataGridViewColumn c in gv.Columns) Assert.True(c.Visible == (c.Name == "Title"), c.Name);
			Assert.Same(engine, ((PropertyGrid)Screen.Field(form, "pg")).SelectedObject);
			PropertyDescriptorCollection shown = TypeDescriptor.GetConverter(engine).GetProperties(null, engine, new Attribute[] { BrowsableAttribute.Yes });
			string[] names = new string[shown.Count];
			for (int i = 0; i < names.Length; i++) names[i] = shown[i].DisplayName;
			Assert.Equal(new[] { "Title", "Namespace", "Alias", "Path to XMLScheme(.xsd) file", "SQL", "XSD", "WordML", "XSLT" }, names);
			Assert.Equal("urn:old", engine.xmlSchemaName);
			Assert.True(Directory.Exists(VELLATRO._path));
		}

		[Fact]
		public void AddEditDeleteAndSave()
		{
			// Adding a row, titling it and clicking toolStripButton2 must store it beside Orders.
			Screen.Click(form, "bindingNavigatorAddNewItem");
			Set("title", "New");
			Screen.Click(form, "toolStripButton2");
			Assert.Equal(2, Count("1 = 1"));
			Assert.Equal(1, Count("title = 'New'"));

			DataGridView gv = (DataGridView)Screen.Field(form, "gv");
			Assert.Equal(2, gv.Rows.Count);
			gv.CurrentCell = gv.Rows[VELLATRO.dal.bs_wordreports.Find("title", "Orders")].Cells["Title"];
			Screen.Click(form, "bindingNavigatorDeleteItem");
			// After the delete the current row is New, so the alias edit below lands on it.
			Assert.Equal("New", VELLATRO.dal.cwordreports["title"]);
			Set("xmlSchemaAlias", "edited");
			Screen.Click(form, "toolStripButton2");
			Assert.Equal(0, Count("title = 'Orders'"));
			Assert.Equal(1, Count("title = 'New' and xmlalias = 'edited'"));

			Set("xmlSchemaFileName", "closing");
			// Closing with an unsaved edit asks whether to save, Screen answers OK, and the edit
			// must then be stored.
			form.Close();
			Assert.Contains("Do you want to save changes?", screen.Messages);
			Assert.Equal(1, Count("title = 'New' and xmlfilename = 'closing'"));
		}

		[Fact]
		public void SetSqlFillsSchemaAndXsd()
		{
			engine.wml = "<old/>";
			// The test expects setting sql to run the query, take its namespace, set alias and
			// file name to orders, write the XSD to orders.xsd in the program's folder, clear the
			// template and the XSLT, and store the row.
			Set("sql", Sql);
			Assert.Empty(screen.Messages);
			Assert.Equal("http://example.org/orders.xsd", engine.xmlSchemaName);
			Assert.Equal("orders", engine.xmlSchemaAlias);
			Assert.Equal("orders", engine.xmlSchemaFileName);
			Assert.Contains("<Customer>Bob</Customer>", engine.xml);
			Assert.Contains("name=\"Customer\"", engine.xsd);
			Assert.Equal(engine.xsd, File.ReadAllText(Path.Combine(VELLATRO._path, "orders.xsd")));
			Assert.Equal("", engine.wml);
			Assert.Equal("", engine.xslt);
			Assert.Equal(Sql, Stored("sql"));
			Assert.Equal("http://example.org/orders.xsd", Stored("xmlns"));
		}

		[Fact]
		public void SqlMistakesShowMessages()
		{
			Set("sql", "select customer from nowhere");
			Assert.Equal("urn:old", engine.xmlSchemaName);
			Assert.Contains("Index was outside the bounds of the array.", screen.Messages);
			Assert.Contains(screen.Messages, m => m.Contains("no such table: nowhere"));
		}

		[Fact]
		public void QueryAnalyserRunsSqlAndKeepsEdits()
		{
			screen.OnDialog = f =>
			{
				((RichTextBox)Screen.Field(f, "sql_box")).Text = Sql;
				Screen.Click(f, "btn_xml");
				Assert.Contains("<Customer>Ann</Customer>", ((RichTextBox)Screen.Field(f, "xml_box")).Text);
				Screen.Click(f, "btn_xsd");
				Assert.Contains("name=\"Order\"", ((RichTextBox)Screen.Field(f, "xsd_box")).Text);
				Screen.Click(f, "btn_OK");
			};
			Screen.Click(form, "toolStripButton3");
			Assert.Equal(Sql, engine.sql);
			Assert.Contains("name=\"Order\"", engine.xsd);

			screen.OnDialog = f =>
			{
				((RichTextBox)Screen.Field(f, "sql_box")).Text = "select 'dropped'";
				// toolStripButton1 leaves the dialog without keeping its SQL, as the next
				// assertion checks.
				Screen.Click(f, "toolStripButton1");
			};
			Screen.Click(form, "toolStripButton3");
			Assert.Equal(Sql, engine.sql);

			// the XML box opens empty: Save & Quit keeps the engine's XML, and the same SQL its template
			Set("wml", Template);
			screen.OnDialog = f => Screen.Click(f, "btn_OK");
			Screen.Click(form, "toolStripButton3");
			Assert.Contains("<Customer>Ann</Customer>", engine.xml);
			Assert.Equal(Template, Stored("wml"));

			// shown from here, so that the messages of a failing query are answered
			object value = engine;
			using (SqlExecutor f = new SqlExecutor(ref value))
			{
				f.Show();
				((RichTextBox)Screen.Field(f, "sql_box")).Text = "select x from nowhere";
				Screen.Click(f, "btn_xml");
			}
			Assert.Contains(screen.Messages, m => m.Contains("no such table: nowhere"));
		}

		[Fact]
		public void TextEditorEditsLongTexts()
		{
			PropertyDescriptor xslt = TypeDescriptor.GetProperties(engine)["xslt"];
			UITypeEditor editor = (UITypeEditor)xslt.GetEditor(typeof(UITypeEditor));
			Assert.Equal(UITypeEditorEditStyle.Modal, editor.GetEditStyle());
			screen.OnDialog = f => Answer(f, "<xsl:stylesheet/>", "OK");
			// EditValue with no context opens the modal editor; its text box is filled and OK
			// clicked, and the value must reach the current row. Cancel, below, gives back the
			// value passed in.
			xslt.SetValue(engine, editor.EditValue(null, null, engine.xslt));
			Assert.Equal("<xsl:stylesheet/>", VELLATRO.dal.cwordreports["xslt"]);
			screen.OnDialog = f => Answer(f, "dropped", "Cancel");
			Assert.Equal("<xsl:stylesheet/>", editor.EditValue(null, null, engine.xslt));
		}

		[Fact]
		public void EditTemplateInWordAndUseItsButtons()
		{
			Set("sql", Sql);
			Set("wml", Template);
			Screen.Click(form, "btn_loadtemplate");
			Word.ApplicationClass word = Word.ApplicationClass.Running;
			// btn_loadtemplate must open the template in the running Word with one schema
			// reference, to orders.xsd in the program's folder, and with XML markup shown.
			Assert.Equal(Template, word.ActiveDocument.Content.get_XML(false));
			foreach (Word.XMLSchemaReference r in word.ActiveDocument.XMLSchemaReferences)
			{
				Assert.Equal("http://example.org/orders.xsd", r.NamespaceURI);
				Assert.Equal(Path.Combine(VELLATRO._path, "orders.xsd"), Path.GetFullPath(r.Location));
			}
			Assert.Equal(1, word.ActiveDocument.XMLSchemaReferences.Count);
			Assert.Equal(1, word.ActiveWindow.View.ShowXMLMarkup);

			object wordApp = Screen.Field(engine, "word_app");
			string edited = Template.Replace(">Orders<", ">Order list<");
			// The document is changed in Word, and the add-in's save button must copy its XML into
			// the engine and the stored row.
			word.ActiveDocument.Content.InsertXML(edited);
			((Office.CommandBarButton)Screen.Field(wordApp, "AddInSave")).Execute();
			Assert.Equal(edited, engine.wml);
			Assert.Equal(edited, Stored("wml"));

			word.ActiveDocument.Content.InsertXML(Template);
			((Office.CommandBarButton)Screen.Field(wordApp, "AddInOpen")).Execute();
			Assert.Equal(edited, word.ActiveDocument.Content.get_XML(false));

			((Office.CommandBarButton)Screen.Field(wordApp, "AddInGenerate")).Execute();
			string report = word.ActiveDocument.Content.get_XML(false);
			Assert.Matches("Order list.*1.*Ann.*2.*Bob", report);
			Assert.Equal(1, word.Documents.Count);

			// A new template empties the document of orders but keeps its schema reference.
			engine.btn_newtemplate_Click(null, EventArgs.Empty);
			Assert.DoesNotContain("Order", word.ActiveDocument.Content.get_XML(false));
			Assert.Equal(1, word.ActiveDocument.XMLSchemaReferences.Count);
			Assert.Empty(screen.Messages);
		}

		[Fact]
		public void GenerateReportOpensItInWord()
		{
			Set("sql", Sql);
			Set("wml", Template);
			// btn_genreport must write the report, without Name, to tmp.doc in the program's
			// folder and open it in Word with markup hidden.
			Screen.Click(form, "btn_genreport");
			string report = File.ReadAllText(Path.Combine(VELLATRO._path, "tmp.doc"));
			Assert.Matches("<w:t>Orders</w:t>.*<w:t>1</w:t>.*<w:t>Ann</w:t>.*<w:t>2</w:t>.*<w:t>Bob</w:t>", report);
			Assert.DoesNotContain("Name", report);
			Word.ApplicationClass word = Word.ApplicationClass.Running;
			Assert.Equal(report, word.ActiveDocument.Content.get_XML(false));
			Assert.Equal(0, word.ActiveWindow.View.ShowXMLMarkup);
			Assert.Empty(screen.Messages);
		}

		/// <summary>
		/// This fills each top-level text box and clicks the button with the given text among the
		/// children of top-level controls; a button placed directly on the form is not found.
		/// </summary>
		static void Answer(Form f, string text, string button)
		{
			foreach (Control c in f.Controls)
			{
				if (c is TextBox) c.Text = text;
				foreach (Control b in c.Controls) if (b.Text == button) ((Button)b).PerformClick();
			}
		}
	}

	public class PathCreationEngineTests
	{
		[Fact]
		public void CreatesMissingFoldersAndNamesTheOneItCannot()
		{
			string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			string nested = Path.Combine(root, "a", "b");
			// Neither a nor b exists under the new temporary root, and both must be created.
			PathCreationEngine.CreateDirectory(nested, null, "CommonDataPath");
			Assert.True(Directory.Exists(nested));

			string file = Path.Combine(root, "file");
			File.WriteAllText(file, "");
			string blocked = Path.Combine(file, "sub");
			// A file stands where a folder is needed, so the call must throw with the blocked path
			// in its message.
			Exception e = Assert.ThrowsAny<Exception>(() => PathCreationEngine.CreateDirectory(blocked, null, "CommonDataPath"));
			Assert.Contains(blocked, e.Message);
			Directory.Delete(root, true);
		}
	}
}
