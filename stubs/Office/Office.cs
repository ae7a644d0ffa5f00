// Stand-in for the Office command bars (Microsoft.Office.Core) of Microsoft Word 2003 without
// COM, beside the Word stand-in that holds documents as WordprocessingML text. It has the members
// WordApp calls, with the names and signatures of Office's interop assembly, plus what a test uses
// to act as the person at Word: CommandBarButton.Execute, which raises Click as a click does.
using System;

namespace Microsoft.Office.Core
{
	public enum MsoBarPosition
	{
		msoBarTop = 1
	}

	public enum MsoControlType
	{
		msoControlButton = 1
	}

	public delegate void _CommandBarButtonEvents_ClickEventHandler(CommandBarButton Ctrl, ref bool CancelDefault);

	public class CommandBars
	{
		internal CommandBars()
		{
		}

		public CommandBar Add(object Name, object Position, object MenuBar, object Temporary)
		{
			return new CommandBar();
		}
	}

	public class CommandBar
	{
		internal CommandBar()
		{
		}

		public CommandBarControls Controls { get; private set; } = new CommandBarControls();
		public bool Visible { get; set; }
	}

	public class CommandBarControls
	{
		internal CommandBarControls()
		{
		}

		/// <summary>
		/// Adds a button at the end of the bar; only msoControlButton is supported.
		/// </summary>
		public CommandBarControl Add(object Type, object Id, object Parameter, object Before, object Temporary)
		{
			if (Type is MsoControlType && (MsoControlType)Type != MsoControlType.msoControlButton)
			{
				throw new NotSupportedException("The Office stand-in adds only msoControlButton.");
			}
			return new CommandBarButton();
		}
	}

	public class CommandBarControl
	{
		internal CommandBarControl()
		{
		}

		public string Caption { get; set; }
	}

	public class CommandBarButton : CommandBarControl
	{
		internal CommandBarButton()
		{
		}

		public event _CommandBarButtonEvents_ClickEventHandler Click;

		/// <summary>
		/// Raises Click, as clicking the button does.
		/// </summary>
		public void Execute()
		{
			bool cancelDefault = false;
			if (Click != null) Click(this, ref cancelDefault);
		}
	}
}
