/*
 * Starts the program on the VELLATRO form and holds two helpers. PropertySorter is a type
 * converter that hands the properties of an object back sorted by the Order of their
 * PropertyOrderAttribute. PropertyOrderPair carries a name and its order for that sort.
 * SqlExecutor is a dialog with three boxes for the engine's SQL, XML and XSD; its buttons run the
 * engine's queries and then reload the boxes from the engine.
 */
using System;
using System.Reflection;
using WordReportGenerator.Properties;
using System.Windows.Forms;

namespace WordReportGenerator
{
	static class Program
	{
		/// <summary>
		/// Windows Forms and the Word COM calls need a single-threaded apartment.
		/// </summary>
		[STAThread]
		static void Main()
		{
			Application.Run(new VELLATRO());
		}
	}

	#region PropertySorter
	public class PropertySorter : System.ComponentModel.ExpandableObjectConverter
	{
		public override bool GetPropertiesSupported(System.ComponentModel.ITypeDescriptorContext context)
		{
			return true;
		}

		public override System.ComponentModel.PropertyDescriptorCollection GetProperties(System.ComponentModel.ITypeDescriptorContext context, object value, Attribute[] attributes)
		{
			// Sorts the properties of value by their order attribute; the order does not depend on
			// context.
			System.ComponentModel.PropertyDescriptorCollection pdc = System.ComponentModel.TypeDescriptor.GetProperties(value, attributes);
			System.Collections.ArrayList orderedProperties = new System.Collections.ArrayList();
			foreach (System.ComponentModel.PropertyDescriptor pd in pdc)
			{
				Attribute attribute = pd.Attributes[typeof(PropertyOrderAttribute)];
				if (attribute != null)
				{
					PropertyOrderAttribute poa = (PropertyOrderAttribute)attribute;
					orderedProperties.Add(new PropertyOrderPair(pd.Name, poa.Order));
				}
				else
				{
					// A property without the attribute gets order 0, so it comes before any
					// property with a positive order.
					orderedProperties.Add(new PropertyOrderPair(pd.Name, 0));
				}
			}
			// Sorts ascending through CompareTo, and pairs with equal order have no guaranteed
			// order. For A with order 2, B with none and C with order 1, the result is B (0), C
			// (1), A (2).
			orderedProperties.Sort();

			System.Collections.ArrayList propertyNames = new System.Collections.ArrayList();
			foreach (PropertyOrderPair pop in orderedProperties)
			{
				propertyNames.Add(pop.Name);
			}

			// Since every name is in the array, the collection comes back fully in the sorted
			// order.
			return pdc.Sort((string[])propertyNames.ToArray(typeof(string)));
		}
	}

	/// <summary>
	/// Allowed on properties only; PropertySorter reads it from each property descriptor.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public class PropertyOrderAttribute : Attribute
	{
		private int _order;

		// @arg order: Initializes the property order attribute.
		public PropertyOrderAttribute(int order)
		{
			this._order = order;
		}

		public int Order
		{
			get
			{
				return this._order;
			}
		}
	}

	public class PropertyOrderPair : IComparable
	{
		private int _order;
		private string _name;

		public string Name
		{
			get
			{
				return _name;
			}
		}

		public PropertyOrderPair(string name, int order)
		{
			_order = order;
			_name = name;
		}

		public int CompareTo(object obj)
		{
			// obj must be a PropertyOrderPair, or the cast throws.
			return _order.CompareTo(((PropertyOrderPair)obj)._order);
		}
	}
	#endregion PropertySorter

	/// <summary>
	/// Editor for the engine's SQL, XML and XSD; every button first copies the boxes back into the
	/// engine, so edits survive even on a failed query. An empty XML box keeps the engine's XML.
	/// </summary>
	public class SqlExecutor : System.Windows.Forms.Form
	{
		private VELLATROEngine engine;
		private System.Windows.Forms.ToolStrip toolStrip1;
		private System.Windows.Forms.SplitContainer splitContainer1;
		private System.Windows.Forms.ToolStripButton btn_xml;
		private System.Windows.Forms.ToolStripButton btn_xsd;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
		private System.Windows.Forms.RichTextBox sql_box;
		private System.Windows.Forms.SplitContainer splitContainer2;
		private System.Windows.Forms.RichTextBox xml_box;
		private System.Windows.Forms.RichTextBox xsd_box;
		private System.Windows.Forms.ToolStripButton btn_OK;
		private System.Windows.Forms.ToolStripButton toolStripButton1;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// The ref object must be a VELLATROEngine or the cast throws before the form is shown.
		/// </summary>
		public SqlExecutor(ref object value)
		{
			// Required for Windows Form Designer support
			InitializeComponent();
			engine = (VELLATROEngine)value;
			this.Load += new EventHandler(this.SqlExecutor_Load);
		}

		private void SqlExecutor_Load(object sender, EventArgs e)
		{
			sql_box.Text = engine.sql;
			// The XML box starts empty instead of showing engine.xml; it is filled only after a
			// button calls update.
			xml_box.Text = String.Empty;
			xsd_box.Text = engine.xsd;
		}

		private void update()
		{
			// Reloads all three boxes from the engine after a query, so a failed query shows the
			// values the engine still holds.
			sql_box.Text = engine.sql;
			xml_box.Text = engine.xml;
			xsd_box.Text = engine.xsd;
			engine.pg.Refresh();
		}
		
		private void btn_xml_click(object sender, EventArgs e)
		{
			save();
			// GetXml keeps only the first column of the first row; the query must yield the whole
			// XML as one string value, and a failing query or a non-string result shows a message.
			engine.GetXml();
			update();
		}

		private void btn_xsd_click(object sender, EventArgs e)
		{
			save();
			// Its result is not checked; update shows whatever XSD the engine holds afterwards.
			engine.GetXsd();
			update();
		}

		private void btn_save_click(object sender, EventArgs e)
		{
			save();
			// Lets the caller of ShowDialog tell a save from a cancel.
			DialogResult = DialogResult.OK;
			Close();
		}

		private void btn_cancel_click(object sender, EventArgs e)
		{
			// do not save
			DialogResult = DialogResult.Cancel;
			Close();
		}

		private void save()
		{
			// SQL and XSD are always copied back, even when empty.
			engine.sql = sql_box.Text;
			if (xml_box.Text != String.Empty) engine.xml = xml_box.Text;
			engine.xsd = xsd_box.Text;
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#endregion

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SqlExecutor));
			this.toolStrip1 = new System.Windows.Forms.ToolStrip();
			this.btn_xml = new System.Windows.Forms.ToolStripButton();
			this.btn_xsd = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this.btn_OK = new System.Windows.Forms.ToolStripButton();
			this.splitContainer1 = new System.Windows.Forms.SplitContainer();
			this.sql_box = new System.Windows.Forms.RichTextBox();
			this.splitContainer2 = new System.Windows.Forms.SplitContainer();
			this.xml_box = new System.Windows.Forms.RichTextBox();
			this.xsd_box = new System.Windows.Forms.RichTextBox();
			this.toolStripButton1 = new System.Windows.Forms.ToolStripButton();
			this.toolStrip1.SuspendLayout();
			this.splitContainer1.Panel1.SuspendLayout();
			this.splitContainer1.Panel2.SuspendLayout();
			this.splitContainer1.SuspendLayout();
			this.splitContainer2.Panel1.SuspendLayout();
			this.splitContainer2.Panel2.SuspendLayout();
			this.splitContainer2.SuspendLayout();
			this.SuspendLayout();
			// 
			// toolStrip1
			// 
			this.toolStrip1.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.btn_xml,
            this.btn_xsd,
            this.toolStripSeparator1,
            this.btn_OK,
            this.toolStripButton1});
			this.toolStrip1.Location = new System.Drawing.Point(0, 344);
			this.toolStrip1.Name = "toolStrip1";
			this.toolStrip1.Size = new System.Drawing.Size(580, 25);
			this.toolStrip1.TabIndex = 0;
			this.toolStrip1.Text = "toolStrip1";
			// 
			// btn_xml
			// 
			this.btn_xml.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.btn_xml.Image = ((System.Drawing.Image)(resources.GetObject("btn_xml.Image")));
			this.btn_xml.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.btn_xml.Name = "btn_xml";
			this.btn_xml.Size = new System.Drawing.Size(23, 22);
			this.btn_xml.Text = "Execute SQL";
			this.btn_xml.Click += new System.EventHandler(this.btn_xml_click);
			// 
			// btn_xsd
			// 
			this.btn_xsd.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.btn_xsd.Image = ((System.Drawing.Image)(resources.GetObject("btn_xsd.Image")));
			this.btn_xsd.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.btn_xsd.Name = "btn_xsd";
			this.btn_xsd.Size = new System.Drawing.Size(23, 22);
			this.btn_xsd.Text = "Get XSD Schema";
			this.btn_xsd.Click += new System.EventHandler(this.btn_xsd_click);
			// 
			// toolStripSeparator1
			// 
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			this.toolStripSeparator1.Size = new System.Drawing.Size(6, 25);
			// 
			// btn_OK
			// 
			this.btn_OK.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
			this.btn_OK.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.btn_OK.Image = ((System.Drawing.Image)(resources.GetObject("btn_OK.Image")));
			this.btn_OK.ImageTransparentColor = System.Drawing.Color.Black;
			this.btn_OK.Name = "btn_OK";
			this.btn_OK.Size = new System.Drawing.Size(23, 22);
			this.btn_OK.Text = "Save && Quit";
			this.btn_OK.Click += new System.EventHandler(this.btn_save_click);
			// 
			// splitContainer1
			// 
			this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.splitContainer1.Location = new System.Drawing.Point(0, 0);
			this.splitContainer1.Name = "splitContainer1";
			this.splitContainer1.Orientation = System.Windows.Forms.Orientation.Horizontal;
			// 
			// splitContainer1.Panel1
			// 
			this.splitContainer1.Panel1.Controls.Add(this.sql_box);
			// 
			// splitContainer1.Panel2
			// 
			this.splitContainer1.Panel2.Controls.Add(this.splitContainer2);
			this.splitContainer1.Size = new System.Drawing.Size(580, 344);
			this.splitContainer1.SplitterDistance = 69;
			this.splitContainer1.TabIndex = 1;
			// 
			// sql_box
			// 
			this.sql_box.Dock = System.Windows.Forms.DockStyle.Fill;
			this.sql_box.Location = new System.Drawing.Point(0, 0);
			this.sql_box.Name = "sql_box";
			this.sql_box.Size = new System.Drawing.Size(580, 69);
			this.sql_box.TabIndex = 0;
			this.sql_box.Text = "";
			// 
			// splitContainer2
			// 
			this.splitContainer2.Dock = System.Windows.Forms.DockStyle.Fill;
			this.splitContainer2.Location = new System.Drawing.Point(0, 0);
			this.splitContainer2.Name = "splitContainer2";
			this.splitContainer2.Orientation = System.Windows.Forms.Orientation.Horizontal;
			// 
			// splitContainer2.Panel1
			// 
			this.splitContainer2.Panel1.Controls.Add(this.xml_box);
			// 
			// splitContainer2.Panel2
			// 
			this.splitContainer2.Panel2.Controls.Add(this.xsd_box);
			this.splitContainer2.Size = new System.Drawing.Size(580, 271);
			this.splitContainer2.SplitterDistance = 162;
			this.splitContainer2.TabIndex = 0;
			// 
			// xml_box
			// 
			this.xml_box.Dock = System.Windows.Forms.DockStyle.Fill;
			this.xml_box.Location = new System.Drawing.Point(0, 0);
			this.xml_box.Name = "xml_box";
			this.xml_box.Size = new System.Drawing.Size(580, 162);
			this.xml_box.TabIndex = 0;
			this.xml_box.Text = "";
			// 
			// xsd_box
			// 
			this.xsd_box.Dock = System.Windows.Forms.DockStyle.Fill;
			this.xsd_box.Location = new System.Drawing.Point(0, 0);
			this.xsd_box.Name = "xsd_box";
			this.xsd_box.Size = new System.Drawing.Size(580, 105);
			this.xsd_box.TabIndex = 0;
			this.xsd_box.Text = "";
			// 
			// toolStripButton1
			// 
			this.toolStripButton1.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
			this.toolStripButton1.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.toolStripButton1.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButton1.Image")));
			this.toolStripButton1.ImageTransparentColor = System.Drawing.Color.Black;
			this.toolStripButton1.Name = "toolStripButton1";
			this.toolStripButton1.Size = new System.Drawing.Size(23, 22);
			this.toolStripButton1.Text = "Cancel";
			this.toolStripButton1.Click += new System.EventHandler(this.btn_cancel_click);
			// 
			// SqlExecutor
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(580, 369);
			this.Controls.Add(this.splitContainer1);
			this.Controls.Add(this.toolStrip1);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "SqlExecutor";
			this.Text = "Query Analyser";
			this.toolStrip1.ResumeLayout(false);
			this.toolStrip1.PerformLayout();
			this.splitContainer1.Panel1.ResumeLayout(false);
			this.splitContainer1.Panel2.ResumeLayout(false);
			this.splitContainer1.ResumeLayout(false);
			this.splitContainer2.Panel1.ResumeLayout(false);
			this.splitContainer2.Panel2.ResumeLayout(false);
			this.splitContainer2.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion
	}
}
