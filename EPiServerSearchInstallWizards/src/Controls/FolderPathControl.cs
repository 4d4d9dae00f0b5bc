using System.Windows.Forms;
using EPiServer.Install.UI;
using EPiServer.Install.UI.Controls;

namespace EPiServer.Search.Install.Controls
{
	/// <summary>
	/// Wizard page on which the user enters a folder
	/// </summary>
	public class FolderPathControl : UserControl
	{
		Label _folderLabel = new Label() { Dock = DockStyle.Top, Height = 30 };
		TextBox _folderPath = new TextBox() { Dock = DockStyle.Top };

		/// <summary>
		/// Constructor
		/// </summary>
		public FolderPathControl(WizardBase wizard, SelectSiteControl siteControl)
		{
			Controls.Add(_folderPath);
			Controls.Add(_folderLabel);
		}

		/// <summary>
		/// Name of the folder, shown above the text box
		/// </summary>
		public string FolderDisplayName
		{
			get { return _folderLabel.Text; }
			set { _folderLabel.Text = value; }
		}

		/// <summary>
		/// Path entered in the text box
		/// </summary>
		public string Path
		{
			get { return _folderPath.Text; }
			set { _folderPath.Text = value; }
		}
	}
}
