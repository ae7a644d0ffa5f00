/*
 * Opens a modal form with a multi-line box so a long string property can be edited in the grid.
 * The form is shown through the grid's editor service when the provider supplies one, and as a
 * plain dialog otherwise. The edited text is taken only when the dialog ends with OK.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace WordReportGenerator
{
	/// <summary>
	/// Edits a long text of the property grid in a multi-line box; OK returns the edited text,
	/// Cancel the old value.
	/// </summary>
	public class TextEditor : UITypeEditor
	{
		public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
		{
			return UITypeEditorEditStyle.Modal;
		}

		public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
		{
			using (Form f = new Form())
			{
				TextBox box = new TextBox();
				box.Multiline = true;
				box.AcceptsReturn = true;
				box.AcceptsTab = true;
				box.ScrollBars = ScrollBars.Both;
				box.WordWrap = false;
				box.Dock = DockStyle.Fill;
				// A null value gives an empty box. A value that is not a string throws
				// InvalidCastException.
				box.Text = (string)value;
				Button ok = new Button();
				ok.Text = "OK";
				ok.DialogResult = DialogResult.OK;
				Button cancel = new Button();
				cancel.Text = "Cancel";
				cancel.DialogResult = DialogResult.Cancel;
				FlowLayoutPanel buttons = new FlowLayoutPanel();
				buttons.FlowDirection = FlowDirection.RightToLeft;
				buttons.Dock = DockStyle.Bottom;
				buttons.Height = 32;
				// With right-to-left flow, Cancel sits at the far right and OK sits to its left.
				buttons.Controls.AddRange(new Control[] { cancel, ok });
				f.Text = context != null && context.PropertyDescriptor != null ? context.PropertyDescriptor.DisplayName : "TextEditor";
				f.Size = new System.Drawing.Size(640, 480);
				f.Controls.Add(box);
				// Docking follows the reverse of the add order, so the bottom panel is laid out
				// first and the box fills what is left.
				f.Controls.Add(buttons);
				// Esc cancels. There is no AcceptButton because Enter inserts a line break in the
				// box.
				f.CancelButton = cancel;

				IWindowsFormsEditorService service = provider == null ? null : (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));
				DialogResult result = service != null ? service.ShowDialog(f) : f.ShowDialog();
				// The text is read after the dialog closes but before the using block disposes the
				// form.
				return result == DialogResult.OK ? box.Text : value;
			}
		}
	}
}
