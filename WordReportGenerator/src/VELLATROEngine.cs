/*
 * Binds the current record of VELLATRO.dal.bs_wordreports to PropertyGrid properties and builds
 * Word reports from it. LoadData copies row columns into backing fields without notifications.
 * Setters raise PropertyChanged, which the class handles itself in pg_PropertyChanged to write
 * values back to the row. Assigning sql derives schema names, runs the query into xml, infers an
 * XSD and clears the templates. A report runs the query, converts the WordML in wml to XSLT,
 * transforms xml with it and opens the result in Word.
 */
using System;
using System.Drawing.Design;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Xsl;
using System.ComponentModel;
using System.Data;

using VELLATRO.xslt;

namespace WordReportGenerator {

	[TypeConverter(typeof(PropertySorter))]
	public class VELLATROEngine : FilterablePropertyBase,INotifyPropertyChanged
	{
		private WordApp word_app;

		public event PropertyChangedEventHandler PropertyChanged;
		PropertyGrid _pg;
		DataGridView _gv;
		/// <summary>
		/// Cleared by LoadData(int) while it moves the binding position, so bs_PositionChanged does
		/// not reload during that move.
		/// </summary>
		bool Active = true;
		/// <summary>
		/// When true, each sql assignment derives xmlSchemaName, xmlSchemaAlias and
		/// xmlSchemaFileName from the query text.
		/// </summary>
		public bool autoset = true;
		public bool isupdate;

		int _oid;
		[Browsable(false)]
		public int oid
		{
			get{return _oid;}
			set{
				_oid = value;
				// Only positive ids reposition and reload; 0 or a negative id just stores the
				// value.
				if(Active && _oid>0) LoadData(_oid);
			}
		}


		#region props
		//all props displaying in PropertyGrid
		string _title;
		[PropertyOrder(1)]
		[Description("Title")]
		[Category("1. Settings")]
		[DisplayName("Title")]
		public string title{
			get {return _title;}
			set {
				_title = value;
				FirePropertyChangedNotification("title");
			}
		}

		string _sql;
		[Description("SQL")]
		[DisplayName("SQL")]
		[PropertyOrder(7)]
		[Editor(typeof (TextEditor), typeof(UITypeEditor))]
		[Category("1. Settings")]
		public string sql
		{		
			get{return _sql;}
			set{
				// Compared before _sql is overwritten, because autoSetProperties parses _sql and
				// must see the new text.
				bool changed = _sql != value;
				_sql = value;
				// Runs before GetXsd, which names its output file from _xmlSchemaFileName.
				if(autoset)autoSetProperties();
				FirePropertyChangedNotification("sql");
				// GetXsd infers the schema from the xml that GetXml has just loaded, so this order
				// matters.
				GetXml();
				GetXsd();
				isupdate = true;
				// A changed query clears wml, which also clears xslt, since a template built for the
				// old query no longer matches its data; the same query keeps the template.
				if(changed) wml = string.Empty;
				// Runs on every assignment, so xslt is emptied even for an unchanged query. Its
				// notification reaches pg_PropertyChanged, which saves the row through Update.
				xslt = string.Empty;
			}
		}


		string _xsd;
		[Category("1. Settings")]
		[Editor(typeof (TextEditor), typeof(UITypeEditor))]
		[PropertyOrder(8)]
		[Description("XSD")]
		[DisplayName("XSD")]
		public string xsd
		{
			get{return _xsd;}
			set{
				_xsd = value;
				FirePropertyChangedNotification("xsd");
			}
		}

		string _wml;
		[PropertyOrder(9)]
		[Category("1. Settings")]
		[Editor(typeof (TextEditor), typeof(UITypeEditor))]
		[Description("WordML")]
		[DisplayName("WordML")]
		public string wml
		{
			get{return _wml;}
			set{ 
				_wml=value;
				FirePropertyChangedNotification("wml");
				// Its notification commits and saves the row, as does the wml notification above.
				xslt = string.Empty;
			}
		}

		string _xslt;
		[PropertyOrder(10)]
		[Description("XSLT")]
		[Category("1. Settings")]
		[DisplayName("XSLT")]
		[Editor(typeof (TextEditor), typeof(UITypeEditor))]
		public string xslt
		{
			get{return _xslt;}
			set{
				_xslt=value;
				FirePropertyChangedNotification("xslt");
			}
		}

		string _xml;
		[Browsable(false)]
		public string xml
		{
			get {return _xml;}
			set  {_xml=value;}
		}

		string _xmlSchemaName;
		[DisplayName("Namespace")]
		[PropertyOrder(4)]
		[Description("Название схемы")]
		[Category("1. Settings")]
		public string xmlSchemaName {
			get {return _xmlSchemaName;}
			set {
				_xmlSchemaName = value;
				FirePropertyChangedNotification("xmlSchemaName");
			}
		}

		string _xmlSchemaAlias;
		[PropertyOrder(5)]
		[Category("1. Settings")]
		[DisplayName("Alias")]
		[Description("Alias")]
		public string xmlSchemaAlias {
			get {return _xmlSchemaAlias;}
			set {
				_xmlSchemaAlias = value;
				FirePropertyChangedNotification("xmlSchemaAlias");
			}
		}

		string _xmlSchemaFileName;
		[PropertyOrder(6)]
		[DisplayName("Path to XMLScheme(.xsd) file")]
		[Description("Path to XMLScheme(.xsd) file")]
		[Category("1. Settings")]
		public string xmlSchemaFileName {
			get {return _xmlSchemaFileName;}
			set {
				_xmlSchemaFileName = value;
				FirePropertyChangedNotification("xmlSchemaFileName");
			}
		}
		#endregion

		//DataGridView
		[Browsable(false)]
		public DataGridView gv
		{
		get{return _gv;}
		set{
			_gv = value;
			TranslateHeaders();
			}
		}

		//PropertyGrid
		[Browsable(false)]
		public PropertyGrid pg
		{
			get{return _pg;}
			set{ _pg=value; }
		}

		//current row in DB
		DataRowView _c;
		[Browsable(false)]
		public DataRowView c
		{
			get{
				// Re-reads Current on every access and caches it in _c, which pg_PropertyChanged
				// then writes to; it is null when the source has no current item.
				_c = (DataRowView)VELLATRO.dal.bs_wordreports.Current;
				return _c;
			}
		}

		public VELLATROEngine()
		{
			// Reloads the fields whenever the selected report record changes.
			VELLATRO.dal.bs_wordreports.PositionChanged += new EventHandler(bs_PositionChanged);
			// Routes every property notification into pg_PropertyChanged, so each edit is copied
			// to the current row.
			PropertyChanged += new PropertyChangedEventHandler(pg_PropertyChanged);
		}

		/// <summary>
		/// Hides the service columns of the grid
		/// </summary>
		private void TranslateHeaders()
		{
			DataGridViewColumn c;

			if(_gv!=null)
			{
			int col_count = _gv.Columns.Count;

			// Only columns whose names match the cases are hidden; all others keep their
			// visibility.
			for(int i=0;i<col_count;i++) {
				c = _gv.Columns[i];
				switch(c.Name) {
					case "oid":
					case "sql":
					case "xsd":
					case "wml":
					case "xslt":
					case "Ins":
					case "Upd":
					case "xml":
					case "isupdate":
					case "xmlns":
					case "xmlalias":
					case "xmlfilename":
						c.Visible = false; break;
				} //switch
			} //for
			}
		} //TranslateHeaders




		/***************************
		 ***** COMMON FUNCTIONS *****
		 ***************************/
		public void bs_PositionChanged(object sender, EventArgs e)
		{
			if(Active)
			{
				LoadData();
				if(_pg!=null) _pg.Refresh();
			}
		}

		/// <summary>
		/// Fires the event indicating that the given property has been changed
		/// </summary>
		public void FirePropertyChangedNotification(string propName)
		{
			if(PropertyChanged!=null)
				PropertyChanged(this, new PropertyChangedEventArgs(propName));
		}

		public void pg_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Reading c refreshes _c to the current row. The xmlSchema properties map to the
			// differently named columns xmlns, xmlalias and xmlfilename.
			if(c!=null)
			{
				// Only wml and xslt call Update at once, after EndEdit has committed them to the
				// row; the other fields are only committed to the row by EndEdit.
				if(e.PropertyName=="title")
					_c[e.PropertyName] = _title;
				else if(e.PropertyName=="sql")
					{_c[e.PropertyName] = _sql;}
				else if(e.PropertyName=="xsd")
					{_c[e.PropertyName] = _xsd;}
				else if(e.PropertyName=="wml")
				{
					_c[e.PropertyName] = _wml;
					VELLATRO.dal.bs_wordreports.EndEdit();
					VELLATRO.dal.Update("wordreports");
				}
				else if(e.PropertyName=="xslt")
				{
					_c[e.PropertyName] = _xslt;
					VELLATRO.dal.bs_wordreports.EndEdit();
					VELLATRO.dal.Update("wordreports");
				}
				else if(e.PropertyName == "xmlSchemaName")
					_c["xmlns"] = _xmlSchemaName;
				else if(e.PropertyName == "xmlSchemaAlias")
					_c["xmlalias"] = _xmlSchemaAlias;
				else if(e.PropertyName == "xmlSchemaFileName")
					_c["xmlfilename"] = _xmlSchemaFileName;

				VELLATRO.dal.bs_wordreports.EndEdit();
			}
		}


		public void LoadData(int oid)
		{
			Active = false;
			// The PositionChanged handler does nothing here because Active is false, so LoadData
			// is called directly instead.
			VELLATRO.dal.bs_wordreports.Position = VELLATRO.dal.bs_wordreports.Find("oid",oid);
			LoadData();
			Active = true;
		}

		public void LoadData()
		{
		if(c!=null)
		{
			// Writes backing fields rather than properties, so no notifications fire and nothing
			// is written back. DBNull values become 0 for oid and an empty string elsewhere.
			_oid		= c["oid"].Equals(DBNull.Value) ? 0 : (int)c["oid"];
			_title		= c["title"].ToString();
			_sql		= c["sql"].ToString();
			_xsd		= c["xsd"].ToString();
			_wml		= c["wml"].ToString();
			_xslt		= c["xslt"].ToString();
			_xmlSchemaName	= c["xmlns"].ToString();
			_xmlSchemaAlias	= c["xmlalias"].ToString();
			_xmlSchemaFileName	= c["xmlfilename"].ToString();
		}
		} //LoadData

		public void autoSetProperties() {
			try
			{
				char[] delimiter = "'".ToCharArray();
				// The schema name is the text between the first two apostrophes. For example, "...
				// 'a/b/rep.v1' ..." gives "a/b/rep.v1". A query without an apostrophe makes
				// slist[1] throw, and the name stays unchanged.
				string[] slist = _sql.Split(delimiter);
				xmlSchemaName = slist[1];
			} catch (Exception e) {
				MessageBox.Show(e.Message);
			}
			try
			{
				char[] delimiter = @"\/".ToCharArray();
				string[] slist = xmlSchemaName.Split(delimiter);
				// Takes the last path segment after any \ or /, then keeps the part before the
				// first dot: "a/b/rep.v1" gives "rep". Only the final assignment through the
				// property raises a notification.
				_xmlSchemaAlias = slist[slist.Length-1];
				delimiter = ".".ToCharArray();
				slist = xmlSchemaAlias.Split(delimiter);
				xmlSchemaAlias = slist[0];
			} catch (Exception e) {
				MessageBox.Show(e.Message);
			}
			try
			{
				char[] delimiter = @"\/".ToCharArray();
				string[] slist = xmlSchemaName.Split(delimiter);
				// Derived exactly like the alias, so for the same name both get the same value.
				_xmlSchemaFileName = slist[slist.Length-1];
				delimiter = ".".ToCharArray();
				slist = xmlSchemaFileName.Split(delimiter);
				xmlSchemaFileName = slist[0];
			} catch (Exception e) {
				MessageBox.Show(e.Message);
			}
		}

		public bool GetXml()
		{
			try
			{
				// The query must return its XML as a single scalar string, which is cast directly.
				this.xml = (string)VELLATRO.dal.ExecuteScalar(_sql);
			}
			catch(Exception e)
			{
				MessageBox.Show(e.Message);
				return false;
			}
			return true;
		}

		public bool GetXsd()
		{
			XmlDataDocument xmlDoc = new XmlDataDocument();
			try {
			    XmlReader xml_reader = XmlReader.Create(new StringReader(this.xml));
				// ReadXml infers the tables from the data. WriteXmlSchema writes that inferred
				// schema to a file, which is then read back into xsd.
				xmlDoc.DataSet.ReadXml(xml_reader);
				xmlDoc.DataSet.WriteXmlSchema(VELLATRO._path+"//"+this._xmlSchemaFileName+".xsd");
                using(StreamReader reader = new StreamReader(VELLATRO._path+"//"+this._xmlSchemaFileName+".xsd"))
    				xsd = reader.ReadToEnd();
			} catch (Exception e) {
				MessageBox.Show(e.Message);
				return false;
			}
			return true;
		}

		public bool GetWml()
		{
			try {
				// FileMode.Create overwrites any earlier word.xml; btn_loadtemplate_Click then
				// opens this file in Word.
				FileStream fs = new FileStream(VELLATRO._path+"//word.xml",FileMode.Create);
				StreamWriter w = new StreamWriter(fs, Encoding.UTF8);

				w.WriteLine(_wml);

				w.Close();
				fs.Close();
			} catch (Exception e) {
				MessageBox.Show(e.Message);
				return false;
			}
			return true;
		}

		public bool GetXslt() {
			Wml2xslt wx = new Wml2xslt();
			StringBuilder sb = new StringBuilder();
			XmlWriter wr = XmlWriter.Create(sb);
			XmlReader reader = XmlReader.Create(new StringReader(this.wml));

			try {
				// Converts the WordML template into XSLT bound to the schema namespace. Assigning
				// xslt saves the row through its notification.
				wx.Execute(reader, wr, _xmlSchemaName);
				xslt = sb.ToString();
			} catch (Exception e) {
				MessageBox.Show(e.Message);
				return false;
			}
			return true;
		}

		public byte[] GetWord()
		{
			XmlReader xslt_reader,xml_reader;
			// This local shadows the xslt property, so the stylesheet text is read through
			// this.xslt.
			XslCompiledTransform xslt;

			using(MemoryStream ms = new MemoryStream())
			{
				try {
				xslt = new XslCompiledTransform();
				xslt_reader = XmlReader.Create(new StringReader(this.xslt));
				xml_reader = XmlReader.Create(new StringReader(this.xml));

				xslt.Load(xslt_reader);
				// Applies the stylesheet to the query XML; the output bytes are returned, or null
				// after a message on any failure.
				xslt.Transform(xml_reader, new XsltArgumentList(), ms);

				return ms.ToArray();


				} catch (Exception e) {
					MessageBox.Show(e.Message);
				}
			}
			return null;
		} //GetWord()


		//---------------------------------

		public void btn_newtemplate_Click(object sender, EventArgs e)
		{
			// Created once with this engine as owner and shared by all three buttons.
			if(word_app==null)
			{
				object owner = this;
				word_app = new WordApp(ref owner);
			}
			word_app.InitWord();
			// An empty path with true opens a new template document.
			word_app.LoadDocument(string.Empty,true);
		}
		
		public void btn_loadtemplate_Click(object sender, EventArgs e)
		{
			if(word_app==null)
			{
				object owner = this;
				word_app = new WordApp(ref owner);
			}
			// Stops before starting Word if the template cannot be written to word.xml.
			if(!GetWml())return;
			word_app.InitWord();
			word_app.LoadDocument(VELLATRO._path+"//word.xml",true);
		}
		
		public void btn_genreport_Click(object sender, EventArgs e)
		{
			if(word_app==null)
			{
				object owner = this;
				word_app = new WordApp(ref owner);
			}
			// Re-runs the query and rebuilds the XSLT from the current wml, so the report reflects
			// current data and template.
			if(!GetXml())return;
			if(!GetXslt())return;
			Byte[] wordml = GetWord();
			if(wordml==null) return;
			// FileMode.Create overwrites the previous tmp.doc before it is opened with the flag
			// false.
			using(FileStream fs = new FileStream(VELLATRO._path+"//tmp.doc",FileMode.Create))
			{ fs.Write(wordml,0,wordml.Length); }
			word_app.InitWord();
			word_app.LoadDocument(VELLATRO._path+"//tmp.doc",false);
		}

	} //class VELLATROEngine
}
