// Stand-in for the Calvolio.SqlWrapper library (not available here): the attributes that describe
// a wrapped command and its parameters, with only the members the program uses.
using System;
using System.Data;

namespace Calvolio.SqlWrapper
{
	public enum SWCommandType
	{
		Text,
		InsertUpdate
	}

	public enum SWParameterType
	{
		Default,
		BothDirection
	}

	/// <summary>
	/// The command a wrapped method runs: SQL text, or an insert or update of a table.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class SWCommandAttribute : Attribute
	{
		public SWCommandType CommandType { get; private set; }
		public string Text { get; private set; }

		public SWCommandAttribute(string text) : this(SWCommandType.Text, text)
		{
		}

		public SWCommandAttribute(SWCommandType commandType, string text)
		{
			CommandType = commandType;
			Text = text;
		}
	}

	[AttributeUsage(AttributeTargets.Parameter)]
	public class SWParameterAttribute : Attribute
	{
		public SWParameterType ParameterType { get; private set; }
		public int Size { get; set; }
		public SqlDbType SqlDbType { get; set; }

		public SWParameterAttribute() : this(SWParameterType.Default)
		{
		}

		public SWParameterAttribute(SWParameterType parameterType)
		{
			ParameterType = parameterType;
		}
	}
}
