using System;
using System.Data.SqlClient;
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

			int oid = (int)dal.cwordreports["oid"];
			Assert.Equal("New", db.Sql("select title from kpd_wordreports where oid = @p0", oid));
			Assert.Equal("select 1", db.Sql("select sql from kpd_wordreports where title = 'Edit me'"));
			Assert.Equal(0, Convert.ToInt32(db.Sql("select count(*) from kpd_wordreports where title = 'Delete me'")));

			dal.Fill("wordreports");
			Assert.Equal(2, dal.dt_wordreports.Rows.Count);
		}
	}
}
