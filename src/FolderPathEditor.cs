using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;

/// <summary>
/// Browses for a folder in a PropertyGrid; the folder counterpart of FilePathEditor.
/// </summary>
internal sealed class FolderPathEditor : UITypeEditor
{
	public FolderPathEditor()
	{
	}

	public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
	{
		return UITypeEditorEditStyle.Modal;
	}

	public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
	{
		if (provider != null)
		{
			IWindowsFormsEditorService windowsFormsEditorService = (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));
			if (windowsFormsEditorService != null)
			{
				using (FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog())
				{
					folderBrowserDialog.SelectedPath = value?.ToString() ?? string.Empty;
					if (folderBrowserDialog.ShowDialog() == DialogResult.OK)
					{
						return folderBrowserDialog.SelectedPath;
					}
				}
			}
		}
		// Cancelled or no editor service: the value stays as it was.
		return value;
	}
}
