using System;
using System.Data.SqlClient;
using Mono.Data.Sqlite;
using WordReportGenerator;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The DAL as the window uses it, against the SQL Server stand-in.
	/// </summary>
	[Collection("db")]
	public class DalTests
	{
		readonly Database db;

		public DalTests(Database db)
		{
			this.db = db;
			db.Sql("delete from kpd_wordreports");
			db.Sql("insert into kpd_wordreports (title) values ('Edit me')");
			db.Sql("insert into kpd_wordreports (title) values ('Delete me')");
		}

		DAL Open()
		{
			DAL dal = new DAL();
			dal.Init(new SqlConnection(db.ConnectionString), true, true);
			dal.Fill("wordreports");
			return dal;
		}

		[Fact]
		public void InsertEditDeleteReachTheDatabase()
		{
			DAL dal = Open();
			dal.bs_wordreports.Position = dal.bs_wordreports.Find("title", "Edit me");
			dal.cwordreports["sql"] = "select 1";
			dal.bs_wordreports.EndEdit();
			dal.bs_wordreports.Position = dal.bs_wordreports.Find("title", "Delete me");
			dal.bs_wordreports.RemoveCurrent();
			dal.bs_wordreports.AddNew();
			dal.cwordreports["title"] = "New";
			dal.cwordreports["xsd"] = DBNull.Value;
			dal.bs_wordreports.EndEdit();
			dal.Update("wordreports");

			// This only works if Update has put the database's new oid back into the current row,
			// which is the row added last.
			int oid = (int)dal.cwordreports["oid"];
			Assert.Equal("New", db.Sql("select title from kpd_wordreports where oid = @p0", oid));
			Assert.Equal("select 1", db.Sql("select sql from kpd_wordreports where title = 'Edit me'"));
			Assert.Equal(0, Convert.ToInt32(db.Sql("select count(*) from kpd_wordreports where title = 'Delete me'")));

			dal.Fill("wordreports");
			// Two rows remain after the refill: 'Edit me' and 'New'.
			Assert.Equal(2, dal.dt_wordreports.Rows.Count);
		}

		[Fact]
		public void DeletesGoOnPastOneThatFails()
		{
			db.Sql("insert into kpd_wordreports (title) values ('Locked')");
			// the stand-in splits its SQL at each ';', so the trigger goes straight into its SQLite file
			using (SqliteConnection file = new SqliteConnection("Data Source=" + db.DatabaseFile))
			{
				file.Open();
				new SqliteCommand("create trigger locked before delete on kpd_wordreports when old.title = 'Locked' begin select raise(abort, 'the row is locked'); end", file).ExecuteNonQuery();
			}
			try
			{
				DAL dal = Open();
				using (Screen screen = new Screen())
				{
					foreach (string title in new[] { "Locked", "Delete me" })
					{
						dal.bs_wordreports.Position = dal.bs_wordreports.Find("title", title);
						dal.bs_wordreports.RemoveCurrent();
					}
					dal.Update("wordreports");
					// The failed delete of 'Locked' must reach the screen as a message box
					// carrying the trigger's text, and the next assertion checks that the later
					// delete was still sent.
					Assert.Contains(screen.Messages, m => m.Contains("the row is locked"));
				}
				Assert.Equal(0, Convert.ToInt32(db.Sql("select count(*) from kpd_wordreports where title = 'Delete me'")));
			}
			finally
			{
				// This is dropped in finally because the 'Locked' row outlives the test, and the
				// next constructor's delete of all rows would otherwise abort on it.
				db.Sql("drop trigger locked");
			}
		}
	}
}
