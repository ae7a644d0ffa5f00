// Stand-in for the Calvolio.SqlWrapper library (not available here): the base of a data access
// layer, holding the connection and the one instance of its wrapped class.
using System;
using System.Data.SqlClient;
using System.Reflection;
using Castle.DynamicProxy;

namespace Calvolio.SqlWrapper
{
	public abstract class DataAccessLayerBase
	{
		static readonly ProxyGenerator generator = new ProxyGenerator();
		SqlConnection connection;
		bool autoCloseConnection;
		SqlWrapperBase wrapped;

		/// <summary>
		/// The last flag is taken and not used by this stand-in.
		/// </summary>
		public void Init(SqlConnection connection, bool autoCloseConnection, bool reserved)
		{
			this.connection = connection;
			this.autoCloseConnection = autoCloseConnection;
			wrapped = null;
		}

		/// <summary>
		/// The wrapped class is the type of this layer's property that derives from SqlWrapperBase.
		/// </summary>
		public SqlWrapperBase GetWrapped()
		{
			if (wrapped == null)
			{
				foreach (PropertyInfo property in GetType().GetProperties())
				{
					if (!property.PropertyType.IsSubclassOf(typeof(SqlWrapperBase))) continue;
					wrapped = (SqlWrapperBase)generator.CreateClassProxy(property.PropertyType, new CommandInterceptor());
					wrapped.Connection = connection;
					wrapped.AutoCloseConnection = autoCloseConnection;
					break;
				}
			}
			return wrapped;
		}

		public object ExecuteScalar(string sql)
		{
			return GetWrapped().Run(new SqlCommand(sql), c => c.ExecuteScalar());
		}
	}
}
