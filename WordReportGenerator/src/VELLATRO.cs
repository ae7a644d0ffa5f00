/*
 * A Windows Forms editor for the "wordreports" table, which it reaches through a static DAL. The
 * constructor builds the SQL connection; Load opens it, fills the table, creates the
 * VELLATROEngine and binds the grid and navigator to one BindingSource. The engine is shown in the
 * PropertyGrid and also gets the grid and the grid's handle. Its handlers serve the template and
 * report buttons. Saving calls Update and then Fill, and closing the form offers a save. The file
 * also declares three exceptions with no arguments and a property-filter attribute.
 */
using WordReportGenerator.Properties;
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.IO;
using System.Windows.Forms;
using System.Reflection;
using System.Drawing;
using System.Drawing.Design;
using System.ComponentModel;
using System.Xml.Serialization;
using Word = Microsoft.Office.Interop.Word;
using Office = Microsoft.Office.Core;

namespace WordReportGenerator
{
    public class VELLATRO : Form
    {
        #region Fields...

        public static string _namespace = typeof(VELLATRO).Namespace;
        public static Assembly _assembly = Assembly.GetExecutingAssembly();
        /// <summary>
        /// Null until Load runs, so anything that reaches the engine must wait for Load.
        /// </summary>
        private VELLATROEngine engine;

        private SqlConnection cnn;
        /// <summary>
        /// Static and set again in every constructor, so a second form replaces the DAL the first
        /// one used.
        /// </summary>
        public static DAL dal;

        /// <summary>
        /// Both static paths stay null until the form's Load has run.
        /// </summary>
        public static string _path;
        public static string _assemblyName;

        private TableLayoutPanel tableLayoutPanel1;
        private SplitContainer splitContainer1;
        private Panel panel1;
        private BindingNavigator nav;
        private ToolStripButton bindingNavigatorAddNewItem;
        private ToolStripButton bindingNavigatorDeleteItem;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripButton toolStripButton2;
        private ToolStripButton toolStripButton3;
        private ToolStripSeparator toolStripSeparator2;
        private PropertyGrid pg;
        private CheckBox cb;
        private DataGridView gv;
        private DataGridViewTextBoxColumn Title;
        private ToolStripLabel toolStripLabel2;
        private ToolStripSeparator toolStripSeparator3;
        private ToolStripLabel toolStripLabel1;
        private ToolStripButton btn_loadtemplate;
        private ToolStripButton btn_genreport;
        private IContainer components = null;

        #endregion

        #region Constructor...

        /// <summary>
        /// The connection is only built here and opened in Load. Load therefore fails if the
        /// connection string in Settings is invalid.
        /// </summary>
        public VELLATRO()
        {
            InitializeComponent();

            dal = new DAL();

            // construct the SQLConnection
            cnn = new SqlConnection(Settings.Default.SQLConnectionString);

            Load += new EventHandler(ObjectsEditorForm_Load);

            this.FormClosing += new FormClosingEventHandler(VELLATRO_FormClosing);

        }

        void VELLATRO_FormClosing(object sender, FormClosingEventArgs e)
        {
            
            if (MessageBox.Show("Do you want to save changes?", "", MessageBoxButtons.OKCancel) == DialogResult.OK)
            {
                // Choosing Cancel only skips the save; it does not cancel the close, so the form
                // closes either way.
                btn_apply_Click(sender, e);
            }
        }
    
        #endregion

        #region Methods...

        /// <summary>
        /// The order matters: DAL.Init needs the open connection, and Fill has to run before the
        /// BindingSource is bound to the grid.
        /// </summary>
        private void ObjectsEditorForm_Load(object sender, EventArgs e)
        {
            //open SQLConnection
            cnn.Open();
            // init DAL
            dal.Init(cnn, true, true);
            //load sql data
            dal.Fill("wordreports");

            // The engine is created here rather than in the constructor, so the engine handlers
            // below and the CheckedChanged handler can only run after this point.
            engine = new VELLATROEngine();
            engine.LoadData();
            // The data folder is the machine-wide application data folder plus
            // "WordReportGenerator"; this is where the static _path is first set.
            _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WordReportGenerator");

            try
            {
                // A failure to create the data folder is only reported; loading continues and
                // _path keeps its value.
                PathCreationEngine.CreateDirectory(_path, this, "CommonDataPath");

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

            // Like _path, _assemblyName is static, so other classes can read it once Load has
            // finished.
            _assemblyName = _assembly.GetName().Name;

            // wire events
            btn_loadtemplate.Click += new EventHandler(engine.btn_loadtemplate_Click);
            // Building these delegates needs a non-null engine, which is why the wiring comes
            // after the engine is created.
            btn_genreport.Click += new EventHandler(engine.btn_genreport_Click);
                        
            // The grid and the navigator share one BindingSource, so Add and Delete act on the row
            // selected in the grid.
            gv.DataSource = dal.bs_wordreports;
            nav.BindingSource = dal.bs_wordreports;
            
            // set VELLATROEngine as the PropertyGrid's selected object
            pg.SelectedObject = engine;
            // The engine keeps references to the form's grid and property grid, so it can act on
            // the selected row and refresh the grid.
            engine.pg = pg;
            engine.gv = gv;
            this.Text = "Word Report Generator";
            // Setting Checked raises CheckedChanged, which copies the value to engine.autoset; cb
            // is hidden, so this is where autoset is turned on at startup.
            cb.Checked = true;
        }

        private void btn_apply_Click(object sender, EventArgs e)
        {
            // Update runs first so pending grid edits reach the database before Fill reloads the
            // table from it.
            dal.Update("wordreports");
            dal.Fill("wordreports");
        }

        /// <summary>
        /// The form closes after this, so the FormClosing prompt still appears even though the data
        /// was just saved.
        /// </summary>
        private void btn_OK_Click(object sender, EventArgs e)
        {
            // Saves without refilling, since the form closes straight after; Close still raises
            // FormClosing and its save prompt.
            dal.Update("wordreports");

            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Close raises FormClosing as well, so Cancel still asks whether to save.
        /// </summary>
        private void btn_cancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// The database rows are reloaded first, and then the engine reloads its own data.
        /// </summary>
        private void btn_Refresh_Click(object sender, EventArgs e)
        {
            dal.Fill("wordreports");
            engine.LoadData();
        }

        /// <summary>
        /// The engine is passed by reference to the query window. The window is disposed once it
        /// closes, because a form shown with ShowDialog is not disposed when it closes.
        /// </summary>
        private void toolStripButton3_Click(object sender, EventArgs e)
        {
            object obj = engine;
            SqlExecutor f = new SqlExecutor(ref obj);
            if (f.ShowDialog() == DialogResult.OK)
            {

            }
            f.Dispose();
        }

        #endregion

        private void cb_CheckedChanged(object sender, EventArgs e)
        {
            // This first runs from Load, when cb.Checked is set, because the engine is null before
            // then.
            engine.autoset = cb.Checked;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out a one-column table: the split container (grid on the left, property grid on the
        /// right) sits above a 31-pixel row that holds the navigator.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(VELLATRO));
            this.tableLayoutPanel1 = new TableLayoutPanel();
            this.splitContainer1 = new SplitContainer();
            this.gv = new DataGridView();
            this.Title = new DataGridViewTextBoxColumn();
            this.pg = new PropertyGrid();
            this.cb = new CheckBox();
            this.panel1 = new Panel();
            this.nav = new BindingNavigator(this.components);
            this.bindingNavigatorAddNewItem = new ToolStripButton();
            this.bindingNavigatorDeleteItem = new ToolStripButton();
            this.toolStripSeparator1 = new ToolStripSeparator();
            this.toolStripLabel2 = new ToolStripLabel();
            this.toolStripButton3 = new ToolStripButton();
            this.toolStripSeparator2 = new ToolStripSeparator();
            this.toolStripLabel1 = new ToolStripLabel();
            this.btn_loadtemplate = new ToolStripButton();
            this.btn_genreport = new ToolStripButton();
            this.toolStripSeparator3 = new ToolStripSeparator();
            this.toolStripButton2 = new ToolStripButton();
            this.tableLayoutPanel1.SuspendLayout();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            ((ISupportInitialize)(this.gv)).BeginInit();
            this.panel1.SuspendLayout();
            ((ISupportInitialize)(this.nav)).BeginInit();
            this.nav.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 1;
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel1.Controls.Add(this.splitContainer1, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.panel1, 0, 1);
            this.tableLayoutPanel1.Dock = DockStyle.Fill;
            this.tableLayoutPanel1.Location = new Point(0, 0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 2;
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 31F));
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 20F));
            this.tableLayoutPanel1.Size = new Size(627, 379);
            this.tableLayoutPanel1.TabIndex = 0;
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = DockStyle.Fill;
            this.splitContainer1.Location = new Point(3, 3);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Panel1.Controls.Add(this.gv);
            this.splitContainer1.Panel2.Controls.Add(this.pg);
            this.splitContainer1.Panel2.Controls.Add(this.cb);
            this.splitContainer1.Size = new Size(621, 342);
            this.splitContainer1.SplitterDistance = 440;
            this.splitContainer1.TabIndex = 0;
            // 
            // gv
            // 
            // Rows are added with the navigator's Add new: Mono's grid fails on its own new-row line.
            this.gv.AllowUserToAddRows = false;
            this.gv.AllowUserToOrderColumns = true;
            this.gv.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            this.gv.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.gv.Columns.AddRange(new DataGridViewColumn[] {
            this.Title});
            this.gv.Dock = DockStyle.Fill;
            this.gv.Location = new Point(0, 0);
            this.gv.Name = "gv";
            this.gv.RowHeadersWidth = 25;
            this.gv.Size = new Size(440, 342);
            this.gv.TabIndex = 0;
            // 
            // Title
            // 
            this.Title.DataPropertyName = "Title";
            this.Title.HeaderText = "Title";
            this.Title.Name = "Title";
            // 
            // pg
            // 
            this.pg.Dock = DockStyle.Fill;
            this.pg.Location = new Point(0, 0);
            this.pg.Name = "pg";
            this.pg.Size = new Size(177, 325);
            this.pg.TabIndex = 1;
            // 
            // cb
            // 
            this.cb.AutoSize = true;
            this.cb.Dock = DockStyle.Bottom;
            this.cb.Location = new Point(0, 325);
            this.cb.Name = "cb";
            this.cb.Size = new Size(177, 17);
            this.cb.TabIndex = 0;
            this.cb.Text = "AutoSetProperties";
            this.cb.UseVisualStyleBackColor = true;
            this.cb.Visible = false;
            this.cb.CheckedChanged += new EventHandler(this.cb_CheckedChanged);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.nav);
            this.panel1.Dock = DockStyle.Fill;
            this.panel1.Location = new Point(3, 351);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(621, 25);
            this.panel1.TabIndex = 1;
            // 
            // nav
            // 
            this.nav.AddNewItem = this.bindingNavigatorAddNewItem;
            this.nav.CountItem = null;
            this.nav.DeleteItem = this.bindingNavigatorDeleteItem;
            this.nav.Items.AddRange(new ToolStripItem[] {
            this.toolStripSeparator1,
            this.toolStripLabel2,
            this.toolStripButton3,
            this.toolStripSeparator2,
            this.toolStripLabel1,
            this.btn_loadtemplate,
            this.btn_genreport,
            this.toolStripSeparator3,
            this.bindingNavigatorAddNewItem,
            this.bindingNavigatorDeleteItem,
            this.toolStripButton2});
            this.nav.Location = new Point(0, 0);
            this.nav.MoveFirstItem = null;
            this.nav.MoveLastItem = null;
            this.nav.MoveNextItem = null;
            this.nav.MovePreviousItem = null;
            this.nav.Name = "nav";
            this.nav.PositionItem = null;
            this.nav.Size = new Size(621, 25);
            this.nav.TabIndex = 0;
            this.nav.Text = "bindingNavigator1";
            // 
            // bindingNavigatorAddNewItem
            // 
            this.bindingNavigatorAddNewItem.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.bindingNavigatorAddNewItem.Image = ((Image)(resources.GetObject("bindingNavigatorAddNewItem.Image")));
            this.bindingNavigatorAddNewItem.ImageTransparentColor = Color.Magenta;
            this.bindingNavigatorAddNewItem.Name = "bindingNavigatorAddNewItem";
            this.bindingNavigatorAddNewItem.RightToLeftAutoMirrorImage = true;
            this.bindingNavigatorAddNewItem.Size = new Size(23, 22);
            this.bindingNavigatorAddNewItem.Text = "Add new";
            // 
            // bindingNavigatorDeleteItem
            // 
            this.bindingNavigatorDeleteItem.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.bindingNavigatorDeleteItem.Image = ((Image)(resources.GetObject("bindingNavigatorDeleteItem.Image")));
            this.bindingNavigatorDeleteItem.ImageTransparentColor = Color.Fuchsia;
            this.bindingNavigatorDeleteItem.Name = "bindingNavigatorDeleteItem";
            this.bindingNavigatorDeleteItem.RightToLeftAutoMirrorImage = true;
            this.bindingNavigatorDeleteItem.Size = new Size(23, 22);
            this.bindingNavigatorDeleteItem.Text = "Delete";
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new Size(6, 25);
            // 
            // toolStripLabel2
            // 
            this.toolStripLabel2.Name = "toolStripLabel2";
            this.toolStripLabel2.Size = new Size(82, 22);
            this.toolStripLabel2.Text = "Query Analyser";
            // 
            // toolStripButton3
            // 
            this.toolStripButton3.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.toolStripButton3.Image = ((Image)(resources.GetObject("toolStripButton3.Image")));
            this.toolStripButton3.ImageTransparentColor = Color.Magenta;
            this.toolStripButton3.Name = "toolStripButton3";
            this.toolStripButton3.Size = new Size(23, 22);
            this.toolStripButton3.Text = "Query Analyser";
            this.toolStripButton3.Click += new EventHandler(this.toolStripButton3_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new Size(6, 25);
            // 
            // toolStripLabel1
            // 
            this.toolStripLabel1.Name = "toolStripLabel1";
            this.toolStripLabel1.Size = new Size(91, 22);
            this.toolStripLabel1.Text = "Templates builder";
            // 
            // btn_loadtemplate
            // 
            this.btn_loadtemplate.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.btn_loadtemplate.Image = ((Image)(resources.GetObject("btn_loadtemplate.Image")));
            this.btn_loadtemplate.ImageTransparentColor = Color.Magenta;
            this.btn_loadtemplate.Name = "btn_loadtemplate";
            this.btn_loadtemplate.Size = new Size(23, 22);
            this.btn_loadtemplate.Text = "Edit Template";
            // 
            // btn_genreport
            // 
            this.btn_genreport.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.btn_genreport.Image = ((Image)(resources.GetObject("btn_genreport.Image")));
            this.btn_genreport.ImageTransparentColor = Color.Magenta;
            this.btn_genreport.Name = "btn_genreport";
            this.btn_genreport.Size = new Size(23, 22);
            this.btn_genreport.Text = "Generate Report";
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new Size(6, 25);
            // 
            // toolStripButton2
            // 
            this.toolStripButton2.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.toolStripButton2.Image = ((Image)(resources.GetObject("toolStripButton2.Image")));
            this.toolStripButton2.ImageTransparentColor = Color.Magenta;
            this.toolStripButton2.Name = "toolStripButton2";
            this.toolStripButton2.Size = new Size(23, 22);
            this.toolStripButton2.Text = "Save";
            this.toolStripButton2.Click += new EventHandler(this.btn_apply_Click);
            // 
            // VELLATRO
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(627, 379);
            this.Controls.Add(this.tableLayoutPanel1);
            this.Name = "VELLATRO";
            this.Text = "VELLATROForm";
            this.tableLayoutPanel1.ResumeLayout(false);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.Panel2.PerformLayout();
            this.splitContainer1.ResumeLayout(false);
            ((ISupportInitialize)(this.gv)).EndInit();
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            ((ISupportInitialize)(this.nav)).EndInit();
            this.nav.ResumeLayout(false);
            this.nav.PerformLayout();
            this.ResumeLayout(false);
        }

    }

    #region Classes...


    /// <summary>
    /// These three exceptions have only parameterless constructors, so they carry nothing but their
    /// type and the default message.
    /// </summary>
    public class DocumentInstanceException : Exception
    {
        public DocumentInstanceException()
        { }
    }

    public class ValidDocumentException : Exception
    {
        public ValidDocumentException()
        { }
    }

    public class WordInstanceException : Exception
    {
        public WordInstanceException()
        { }
    }

    /// <summary>
    /// Holds another property's name and the value it is to show on; allowed only on properties.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    class DynamicPropertyFilterAttribute : Attribute
    {
        private string _showOn, _propertyName;
        public string PropertyName { get { return _propertyName; } }
        public string ShowOn { get { return _showOn; } }
        /// <summary>
        /// propName names another property, and value is the value at which the marked property is
        /// shown. Both are stored without checking.
        /// </summary>
        public DynamicPropertyFilterAttribute(string propName, string value)
        {
            this._propertyName = propName;
            this._showOn = value;
        }
    }

    #endregion

}
