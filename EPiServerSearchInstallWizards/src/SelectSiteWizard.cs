using System;
using System.IO;
using System.Windows.Forms;
using EPiServer.Install.UI.Controls;
using EPiServer.Search.Install.Controls;
using EPiServer.Search.Install.Properties;
using EPiServer.Install.UI;

namespace EPiServer.Search.Install.Wizards
{
	/// <summary>
	/// Wizard to install Search on an existing EPiServer web application
	/// </summary>
	[WizardSummary(ResourcesClass = typeof(Resources), TitleResourceId = "SummaryTitleReadyToInstall")]
	public class SelectSiteWizard : EPiServer.Install.UI.WizardBase
	{
		SelectSiteWizardHelper _selectSiteHelper;
		SelectSiteControl _selectSiteControl;
		FolderPathControl _fileStoreFolder;

	    /// <summary>
	    /// Constructor
	    /// </summary>
	    public SelectSiteWizard()
		{
			//Set title
			_selectSiteHelper = new SelectSiteWizardHelper(this);
			Title = Resources.NewInstallOnExistingSiteWizardTitle;
			TypeOfWizard = EPiServer.Install.UI.WizardBase.WizardType.Install;
            ShowSummaryPage = true;       
			SetBannerImage(Resources.wizardTitleBar);
			// The window title shows the version of this installer assembly, not the version of
			// the selected site.
			SetWindowTitle(String.Format(Resources.WizardFrameFormTitleFormat, GetType().Assembly.GetName().Version));
            Height = 500;
		}

		/// <summary>
		/// Adds the select site control
		/// </summary>
		protected SelectSiteControl AddSelectSiteControl()
		{
			_selectSiteControl = new SelectSiteControl(this);
		    // The database connection is not checked for the selected site.
		    _selectSiteControl.ValidateDatabaseConnection = false;
            _selectSiteControl.ProductName = Resources.ProductName;
            // Only sites without the indexing service assembly in their bin folder are listed, so
            // a site that already has the service cannot be picked again.
            _selectSiteControl.ShouldListApplication = app => !File.Exists(Path.Combine(app.PhysicalPath, "bin\\EPiServer.Search.IndexingService.dll"));

			Pages.Add(_selectSiteControl);

			return _selectSiteControl;
		}

		/// <summary>
		/// Reads from page to wizard helper
		/// </summary>
		protected void ReadSiteControl()
		{
			_selectSiteHelper.SiteName = _selectSiteControl.SelectedApplication.SiteName;
			// The version is stored as text because the summary helper keeps every site value as a
			// string.
			_selectSiteHelper.EPiServerVersion = _selectSiteControl.SelectedApplication.EPiServerVersion.ToString();
			_selectSiteHelper.SitePath = _selectSiteControl.SelectedApplication.PhysicalPath;
		}

		/// <summary>
		/// Adds the file store folder control
		/// </summary>
		protected EPiServer.Search.Install.Controls.FolderPathControl AddFileStoreControl(SelectSiteControl siteControl)
		{
			_fileStoreFolder = new EPiServer.Search.Install.Controls.FolderPathControl(this, siteControl);
			_fileStoreFolder.FolderDisplayName = Resources.IndexStoreFolder;

			Pages.Add(_fileStoreFolder);

			return _fileStoreFolder;
		}

		/// <summary>
		/// Reads from page to wizard helper
		/// </summary>
		protected void ReadFileStoreControl()
		{
			// The path is copied as entered; it is not checked for existence here.
			IndexDirectory = _fileStoreFolder.Path;
		}

		/// <summary>
		/// Summary page item
		/// </summary>
		[EPiServer.Install.UI.WizardSummaryExtensionAttribute]
		public SelectSiteWizardHelper Site
		{
			get { return _selectSiteHelper; }
		}

        /// <summary>
        /// Service directory
        /// </summary>
        public string ServiceDirectory { get; set; }

        /// <summary>
        /// Selected file store directory path
        /// </summary>
        [EPiServer.Install.UI.WizardSummaryItem(CategoryResourceId = "SiteSettings", DescriptionResourceId = "IndexDirectory")]
        public string IndexDirectory{ get; set; }

        /// <summary>
        /// Add new pages and setup what happens before it starts
        /// </summary>
        protected override void PreShow()
        {
            AddSelectSiteControl();
            // The folder page is given the same site control that is created just above, so the
            // select site page has to be added first.
            AddFileStoreControl(_selectSiteControl);		   
        }

        /// <summary>
        /// Reads from the site control. This is used when the wizard have completed that will contain which site to configure.   
        /// </summary>
        protected override void PostShow()
        {
            // Both reads take values from pages filled in while the wizard was shown, so they run
            // only after it closes; calling them earlier would find no selected site.
            ReadSiteControl();
            ReadFileStoreControl();
        }
    }
}
