/*
 * Declares the queries on the kpd_wordreports table as abstract methods with no bodies; the SQL
 * text or command kind sits in each method's SWCommand attribute, and the DAL calls them through
 * the DM instance it gets from GetWrapped.
 */
using Calvolio.SqlWrapper;
using System.Data;
using System.Data.SqlClient;

namespace WordReportGenerator
{
    public abstract class DM : SqlWrapperBase
    {
		#region generated code

		#region table wordreports
		/// <summary>
		/// An oid of 0 or NULL matches every row, so the DAL passes 0 to load the whole table.
		/// </summary>
		[SWCommand("select * from kpd_wordreports where (isnull(@oid,0)=0 or oid=@oid )")]
		public abstract DataTable SelectWordreports(int oid);

		/// <summary>
		/// oid goes both ways: the DAL sends -1 for a new row and stores the oid that comes back,
		/// and sends the row's own oid for an update.
		/// </summary>
		[SWCommand(SWCommandType.InsertUpdate, "kpd_wordreports")]
		public abstract void InsertUpdateWordreports(
			[SWParameter(SWParameterType.BothDirection, Size = 4, SqlDbType = SqlDbType.Int)] ref int oid,
			[SWParameter(SqlDbType = SqlDbType.Int)] object isupdate,
			[SWParameter(SqlDbType = SqlDbType.VarChar)] string sql,
			[SWParameter(SqlDbType = SqlDbType.VarChar)] string title,
			[SWParameter(SqlDbType = SqlDbType.VarChar)] string wml,
			[SWParameter(SqlDbType = SqlDbType.VarChar)] string xmlalias,
			[SWParameter(SqlDbType = SqlDbType.VarChar)] string xmlfilename,
			[SWParameter(SqlDbType = SqlDbType.VarChar)] string xmlns,
			[SWParameter(SqlDbType = SqlDbType.VarChar)] string xsd,
			[SWParameter(SqlDbType = SqlDbType.VarChar)] string xslt);

		/// <summary>
		/// The DAL calls this once for each oid it recorded when a row was deleted.
		/// </summary>
		[SWCommand("delete from kpd_wordreports where oid=@oid")]
		public abstract void DeleteWordreports(int oid);
		#endregion table wordreports
		
		#endregion generated code

    }
}
