using System;
using System.IO;
using System.Windows.Forms;


namespace WordReportGenerator {

	/// <summary>
	/// Creates the program's folders
	/// </summary>

	public class PathCreationEngine
	{
		/// <summary>
		/// Creates the folder, with its parents, when it is missing; a failure names the folder.
		/// </summary>

		public static void CreateDirectory(string path, IWin32Window owner, string name)
		{
			try
			{
				Directory.CreateDirectory(path);
			}
			catch (Exception e)
			{
				throw new IOException(name + " (" + path + "): " + e.Message, e);
			}
		}
	}

	/// <summary>
	/// Делегат для обработчика PCEventHandler
	/// </summary>

	public delegate void PathCreationEngineEventHandler(object sender, PathCreationEngineEventArgs e);
	
	
	/// <summary>
	/// Аргументы делегата для обработчика PCEventHandler
	/// </summary>

	public class PathCreationEngineEventArgs : EventArgs
	{
		private object _userData;
		private string _path;
		private DialogResult _result;
		private Exception _systemException;

		/// <summary>
		///  Инициализатор аргументов PathCreationEngineEventArgs
		/// </summary>

		public PathCreationEngineEventArgs(string path)
		{
			_path = path;
		}

		/// <summary>
		///  Инициализатор аргументов PathCreationEngineEventArgs
		/// </summary>

		public PathCreationEngineEventArgs(string path, DialogResult result)
		{
			_path = path;
			_result = result;
		}

		/// <summary>
		/// Пользовательский объект
		/// </summary>

		public object UserData
		{
			get { return _userData; }
			set { _userData = value; }
		}

		/// <summary>
		/// Путь к файлу
		/// </summary>

		public string Path
		{
			get { return _path; }
			set { _path = value; }
		}

		/// <summary>
		/// Результат обработки события
		/// </summary>

		public DialogResult Result
		{
			get { return _result; }
			set { _result = value; }
		}

		/// <summary>
		/// Ошибка
		/// </summary>

		public Exception Exception
		{
			get { return _systemException;}
			set { _systemException = value;}
		}
	}
}
