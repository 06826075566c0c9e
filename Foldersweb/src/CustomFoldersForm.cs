/*
 * A fixed-size modal dialog that edits a folder list and two switches. The caller sets the three
 * properties before showing it. Load copies them into the controls, and the OK click copies the
 * controls back, so the properties should be read only after the dialog has closed.
 */
namespace Foldersweb;

/// <summary>
/// Custom Files → Set...: the folders to build pages for, one full path a line. The values
/// change only on OK, so Cancel hands back what the dialog was given.
/// </summary>
public class CustomFoldersForm : Form
{
	private readonly CheckBox chkEnabled = new CheckBox { Text = "Only generate pages for these folders", AutoSize = true, Location = new System.Drawing.Point(12, 12) };
	private readonly CheckBox chkProcessSubfolders = new CheckBox { Text = "Also process their subfolders", AutoSize = true, Location = new System.Drawing.Point(12, 38) };
	private readonly TextBox txtFolders = new TextBox { Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false, Location = new System.Drawing.Point(12, 66), Size = new System.Drawing.Size(560, 250) };
	private readonly Button btnOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new System.Drawing.Point(416, 326) };
	private readonly Button btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new System.Drawing.Point(497, 326) };

	public List<string> CustomFolders { get; set; } = new List<string>();
	public bool IsCustomFoldersEnabled { get; set; }
	public bool IsProcessSubfoldersEnabled { get; set; }

	public CustomFoldersForm()
	{
		Text = "Custom Folders";
		ClientSize = new System.Drawing.Size(584, 361);
		FormBorderStyle = FormBorderStyle.FixedDialog;
		StartPosition = FormStartPosition.CenterParent;
		MaximizeBox = false;
		MinimizeBox = false;
		AcceptButton = btnOK;
		CancelButton = btnCancel;
		Controls.AddRange(new Control[] { chkEnabled, chkProcessSubfolders, txtFolders, btnOK, btnCancel });
		// The controls are filled on Load rather than in the constructor, so values set after
		// construction but before showing are the ones displayed.
		Load += (sender, e) =>
		{
			chkEnabled.Checked = IsCustomFoldersEnabled;
			chkProcessSubfolders.Checked = IsProcessSubfoldersEnabled;
			txtFolders.Text = string.Join(Environment.NewLine, CustomFolders);
		};
		// The button's DialogResult closes the modal form once this handler has run, so the
		// properties are already updated when ShowDialog returns.
		btnOK.Click += (sender, e) =>
		{
			IsCustomFoldersEnabled = chkEnabled.Checked;
			IsProcessSubfoldersEnabled = chkProcessSubfolders.Checked;
			// Each line is trimmed and blank lines are dropped: the lines "  /a ", "" and "/b"
			// give ["/a", "/b"].
			CustomFolders = txtFolders.Lines.Select(line => line.Trim()).Where(line => line.Length > 0).ToList();
		};
	}
}
