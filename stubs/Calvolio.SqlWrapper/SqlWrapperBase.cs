// Stand-in for the Calvolio.SqlWrapper library (not available here): a working replacement that
// implements a wrapper's abstract methods from their attributes with Castle.Core's DynamicProxy
// and runs their SQL through the SqlConnection it is given.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using Castle.DynamicProxy;

namespace Calvolio.SqlWrapper
{
	public abstract class SqlWrapperBase
	{
		internal SqlConnection Connection;

		/// <summary>
		/// Closes the connection after each command when set.
		/// </summary>
		public bool AutoCloseConnection { get; set; }

		internal object Run(SqlCommand command, Func<SqlCommand, object> run)
		{
			command.Connection = Connection;
			if (Connection.State == ConnectionState.Closed) Connection.Open();
			try
			{
				return run(command);
			}
			finally
			{
				if (AutoCloseConnection) Connection.Close();
			}
		}
	}

	/// <summary>
	/// Runs the command of an abstract wrapper method, one parameter per method argument.
	/// </summary>
	class CommandInterceptor : IInterceptor
	{
		public void Intercept(IInvocation invocation)
		{
			MethodInfo method = invocation.Method;
			SWCommandAttribute command = (SWCommandAttribute)Attribute.GetCustomAttribute(method, typeof(SWCommandAttribute));
			ParameterInfo[] parameters = method.GetParameters();
			SqlCommand cmd = new SqlCommand();
			SqlParameter key = null;
			List<string> columns = new List<string>();
			for (int i = 0; i < parameters.Length; i++)
			{
				SWParameterAttribute attr = (SWParameterAttribute)Attribute.GetCustomAttribute(parameters[i], typeof(SWParameterAttribute));
				SqlParameter p = new SqlParameter("@" + parameters[i].Name, invocation.Arguments[i] ?? DBNull.Value);
				if (attr != null)
				{
					p.SqlDbType = attr.SqlDbType;
					p.Size = attr.Size == 0 && (attr.SqlDbType == SqlDbType.VarChar || attr.SqlDbType == SqlDbType.NVarChar) ? -1 : attr.Size;
					if (attr.ParameterType == SWParameterType.BothDirection)
					{
						p.Direction = ParameterDirection.InputOutput;
						key = p;
					}
				}
				if (p != key) columns.Add(parameters[i].Name);
				cmd.Parameters.Add(p);
			}
			cmd.CommandText = command.CommandType == SWCommandType.InsertUpdate ? InsertUpdateText(command.Text, key, columns) : command.Text;

			SqlWrapperBase wrapper = (SqlWrapperBase)invocation.Proxy;
			if (method.ReturnType == typeof(DataTable))
			{
				invocation.ReturnValue = wrapper.Run(cmd, c =>
				{
					DataTable table = new DataTable();
					new SqlDataAdapter(c).Fill(table);
					return table;
				});
			}
			else if (method.ReturnType == typeof(void))
				wrapper.Run(cmd, c => c.ExecuteNonQuery());
			else
				invocation.ReturnValue = wrapper.Run(cmd, c => c.ExecuteScalar());

			for (int i = 0; i < parameters.Length; i++)
			{
				if (parameters[i].ParameterType.IsByRef) invocation.Arguments[i] = Convert.ChangeType(cmd.Parameters[i].Value, parameters[i].ParameterType.GetElementType());
			}
		}

		/// <summary>
		/// A key of -1 inserts the other arguments as columns and reads the new identity back into
		/// the key; any other key updates those columns of its row.
		/// </summary>
		static string InsertUpdateText(string table, SqlParameter key, List<string> columns)
		{
			if (Convert.ToInt32(key.Value) == -1)
				return "insert into " + table + " (" + string.Join(", ", columns) + ") values (@" + string.Join(", @", columns) + "); select " + key.ParameterName + " = scope_identity()";
			return "update " + table + " set " + string.Join(", ", columns.ConvertAll(c => c + "=@" + c)) + " where " + key.ParameterName.Substring(1) + "=" + key.ParameterName;
		}
	}
}
