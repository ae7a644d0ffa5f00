using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	using WordReportGenerator;

	/// <summary>
	/// The SQL Server stand-in on a free port with a temporary SQLite file and the program's schema;
	/// the program's SQLConnectionString setting points at it.
	/// </summary>
	public class Database : IDisposable
	{
		public static readonly string Root = FindRoot();
		public readonly string ConnectionString;
		readonly Process server;
		public readonly string DatabaseFile = Path.GetTempFileName();

		public Database()
		{
			// Binding to port 0 lets the system pick a free port, and the listener is stopped at
			// once so the server process can take that port.
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			File.Delete(DatabaseFile);
			string dll = Directory.GetFiles(Path.Combine(Root, "stubs", "SqlServer", "bin"), "SqlServer.dll", SearchOption.AllDirectories)[0];
			ProcessStartInfo psi = new ProcessStartInfo("dotnet", "\"" + dll + "\" " + port + " \"" + DatabaseFile + "\" \"" + Path.Combine(Root, "WordReportGenerator", "src", "kpd_wordreports.sql") + "\"");
			psi.UseShellExecute = false;
			psi.RedirectStandardOutput = true;
			server = Process.Start(psi);
			// This blocks until the server prints a line beginning with listening, so no test
			// connects before the port is open.
			while (!server.StandardOutput.ReadLine().StartsWith("listening")) { }
			ConnectionString = "Data Source=127.0.0.1," + port + ";Initial Catalog=ds;User ID=sa;Password=sa";
			ApplicationSettingsBase settings = (ApplicationSettingsBase)typeof(VELLATRO).Assembly.GetType("WordReportGenerator.Properties.Settings").GetProperty("Default").GetValue(null);
			settings["SQLConnectionString"] = ConnectionString;
		}

		static string FindRoot()
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(dir, "WordReportGenerator.sln"))) dir = Path.GetDirectoryName(dir);
			return dir;
		}

		/// <summary>
		/// Runs SQL straight on the database, outside the program.
		/// </summary>
		public object Sql(string sql, params object[] values)
		{
			using (SqlConnection cnn = new SqlConnection(ConnectionString))
			{
				cnn.Open();
				SqlCommand cmd = new SqlCommand(sql, cnn);
				// Values bind in order as @p0, @p1 and so on, and ExecuteScalar gives the first
				// column of the first row.
				for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i]);
				return cmd.ExecuteScalar();
			}
		}

		public void Dispose()
		{
			server.Kill();
			File.Delete(DatabaseFile);
		}
	}

	[CollectionDefinition("db")]
	public class DatabaseCollection : ICollectionFixture<Database>
	{
	}

	/// <summary>
	/// Plays the person at the screen: answers each message box with its first button and keeps its
	/// text, and hands the next dialog that opens to the action a test gives.
	/// </summary>
	public class Screen : IDisposable
	{
		public readonly List<string> Messages = new List<string>();
		public Action<Form> OnDialog;
		readonly Timer timer = new Timer();

		public Screen()
		{
			timer.Interval = 50;
			// A Forms timer ticks on the UI thread, including while a modal dialog runs its own
			// message loop; that is how a dialog opened inside a test's call gets answered.
			timer.Tick += delegate
			{
				// The forms are copied to an array because answering a form closes it and changes
				// OpenForms.
				foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
				{
					if (!f.Visible || !f.Modal) continue;
					if (f.GetType().Name == "MessageBoxForm")
					{
						Messages.Add((string)Field(f, "msgbox_text"));
						f.DialogResult = DialogResult.OK;
					}
					else if (OnDialog != null)
					{
						// The action is cleared before it runs, so it handles one dialog only,
						// even if it opens others.
						Action<Form> act = OnDialog;
						OnDialog = null;
						act(f);
					}
				}
			};
			timer.Start();
		}

		public static object Field(object o, string name)
		{
			// This walks up the base types because GetField does not return private fields
			// declared in a base class.
			for (Type t = o.GetType(); t != null; t = t.BaseType)
			{
				FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
				if (f != null) return f.GetValue(o);
			}
			throw new MissingFieldException(name);
		}

		public static void Click(object o, string name)
		{
			((ToolStripItem)Field(o, name)).PerformClick();
		}

		public void Dispose()
		{
			timer.Dispose();
		}
	}
}
