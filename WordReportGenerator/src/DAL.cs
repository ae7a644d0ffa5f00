using System;
using System.Data;
using System.ComponentModel;
using System.Windows.Forms;
using System.Collections.Generic;
using Calvolio.SqlWrapper;
using WordReportGenerator.Properties;

namespace WordReportGenerator
{
	/// <summary>
	/// Keeps kpd_wordreports in a DataTable and tracks new, edited and deleted rows with the Ins
	/// and Upd flags plus a list of deleted oids.
	/// </summary>
	public class DAL:DataAccessLayerBase
	{
		#region generated code

		public DM dm { get { return (DM)GetWrapped(); } }
		private int oid;
		private List<int> del_wordreports;
		public DataTable dt_wordreports;
		public BindingSource bs_wordreports;
		#region CurrentRows
		public DataRowView cwordreports { get { return (DataRowView)bs_wordreports.Current; } }
		#endregion CurrentRows

		public DataSet ds = new DataSet();
		public bool init_wordreports = true;
		bool isNewwordreports = false;
		#region ctor
		public DAL()
		{
		}
		#endregion ctor
		#region methods

		public void Fill(string dataMember)
		{
			// Only the first Fill builds the table, columns and event hooks; later calls just
			// reload rows, so the handlers are never attached twice.
			if (init_wordreports)
			{
				dt_wordreports = new DataTable("dt_wordreports");
				del_wordreports = new List<int>();
			}
			// Mono's grid does not follow the row events of a reload, so a reload is announced once,
			// as a reset, when it is done.
			else bs_wordreports.RaiseListChangedEvents = false;
			dt_wordreports.Clear();
			dt_wordreports.Load(dm.SelectWordreports(0).CreateDataReader());
			if (init_wordreports)
			{
				// временно для реализации add, update, delete
				dt_wordreports.Columns.Add("Ins", typeof(Byte));
				dt_wordreports.Columns.Add("Upd", typeof(Byte));
				// для групповой работы с данными
				ds.Tables.Add(dt_wordreports);
				bs_wordreports = new BindingSource(ds, "dt_wordreports");
				dt_wordreports.RowDeleting += new DataRowChangeEventHandler(dt_wordreports_RowDeleting);
				bs_wordreports.AddingNew += new AddingNewEventHandler(bs_wordreports_AddingNew);
				bs_wordreports.PositionChanged += new EventHandler(bs_wordreports_PositionChanged);
				bs_wordreports.ListChanged += new ListChangedEventHandler(bs_wordreports_ListChanged);
				init_wordreports = false;
			}
			else
			{
				bs_wordreports.RaiseListChangedEvents = true;
				bs_wordreports.ResetBindings(false);
			}
		}

		void dt_wordreports_RowDeleting(object sender, DataRowChangeEventArgs e)
		{
			// Rows without a stored oid were never saved, so only positive oids are queued for
			// deletion.
			int oid = e.Row["oid"].Equals(DBNull.Value) ? 0 : (int)e.Row["oid"];
			if (oid > 0) del_wordreports.Add(oid);
		}

		void bs_wordreports_ListChanged(object sender, ListChangedEventArgs e)
		{
			// Edits made while a new row is pending are not flagged Upd, since that row is
			// inserted as a whole. A row already flagged is left as it is, since setting the flag
			// raises ItemChanged again (Mono's BindingSource does not hold back nested changes).
			if (e.ListChangedType == ListChangedType.ItemChanged && !isNewwordreports && !cwordreports["Upd"].Equals((byte)1))
			{
				cwordreports["Upd"] = 1;
			}
			// Mono's AddNew stays on the old row where .NET's moves to the new one, so the move that
			// flags the new row Ins is made here.
			if (e.ListChangedType == ListChangedType.ItemAdded && isNewwordreports) bs_wordreports.Position = e.NewIndex;
		}

		void bs_wordreports_PositionChanged(object sender, EventArgs e)
		{
			// AddingNew fires before the row exists, so the Ins flag is set when the binding moves
			// to the new row.
			if (isNewwordreports)
			{
				cwordreports["Ins"] = 1;
				isNewwordreports = false;
			}
		}

		void bs_wordreports_AddingNew(object sender, AddingNewEventArgs e)
		{
			isNewwordreports = true;
		}

		public void Update(string dataMember)
		{
			// Keeps one connection open across all inserts and updates, then restores auto close
			// before the deletes, also when an insert or update fails.
			dm.AutoCloseConnection = false;
			try
			{
				foreach (DataRowView dRow in bs_wordreports)
				{
					// A row flagged both Ins and Upd is only inserted, which already writes all its
					// current values.
					if (!dRow["Ins"].Equals(DBNull.Value) && (byte)(dRow["Ins"]) == 1)
					{
						oid = -1;
						dm.InsertUpdateWordreports(ref oid, dRow["isupdate"], dRow["sql"].ToString(), dRow["title"].ToString(), dRow["wml"].ToString(), dRow["xmlalias"].ToString(), dRow["xmlfilename"].ToString(), dRow["xmlns"].ToString(), dRow["xsd"].ToString(), dRow["xslt"].ToString());
						// Writes back the key the database assigned so later updates and deletes
						// target the right row.
						dRow["oid"] = oid;
						dRow["Ins"] = 0;
					}
					else if (!dRow["Upd"].Equals(DBNull.Value) && (byte)(dRow["Upd"]) == 1)
					{
						oid = (int)dRow["oid"];
						dm.InsertUpdateWordreports(ref oid, dRow["isupdate"], dRow["sql"].ToString(), dRow["title"].ToString(), dRow["wml"].ToString(), dRow["xmlalias"].ToString(), dRow["xmlfilename"].ToString(), dRow["xmlns"].ToString(), dRow["xsd"].ToString(), dRow["xslt"].ToString());
						dRow["Upd"] = 0;
					}
				}
			}
			finally
			{
				dm.AutoCloseConnection = true;
			}
			// A failing delete is reported and the rest still run; the list is cleared afterwards,
			// so a row whose delete failed comes back with the next Fill.
			foreach (int oid in del_wordreports)
			{
				try
				{
					dm.DeleteWordreports(oid);
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message);
				}
			}
			del_wordreports.Clear();
		}
		#endregion methods

		#endregion generated code
	}
}
