using System.Collections.Generic;
using EPiServer.Install.Common;
using EPiServer.Install.MetaData;
using EPiServer.Install.UI;

namespace EPiServer.Search.Install.Wizards
{
	/// <summary>
	/// Helper class for installation wizard summary
	/// </summary>
	[WizardSummary(ResourcesClass = typeof(Properties.Resources), TitleResourceId = "SiteSettings")]
	public class SelectSiteWizardHelper
	{
		WizardBase _wizard;
		/// <summary>
		/// Each value is wrapped in a versioned holder rather than a plain field; the properties
		/// below only read and write its Value.
		/// </summary>
		VersionedReferenceTypeValue<string> _selectedSite = new VersionedReferenceTypeValue<string>();
		VersionedReferenceTypeValue<string> _selectedSiteEPiServerVersion = new VersionedReferenceTypeValue<string>();
		VersionedReferenceTypeValue<string> _selectedSitePath = new VersionedReferenceTypeValue<string>();


		/// <summary>
		/// Constructor
		/// </summary>
		public SelectSiteWizardHelper(WizardBase wizard)
		{
			// The wizard reference is kept but is not used by any member shown here.
			_wizard = wizard;
		}

		/// <summary>
		/// Name of the site that is selected
		/// </summary>
		[WizardSummaryItem(DescriptionResourceId = "SelectedSiteName", CategoryResourceId = "SiteSettings")]
		public string SiteName
		{
			get { return _selectedSite.Value; }
			set { _selectedSite.Value = value; }
		}

		/// <summary>
		/// Version of the EPiServer site that is selected
		/// </summary>
		[WizardSummaryItem(DescriptionResourceId = "SelectedSiteNameVersion", CategoryResourceId = "SiteSettings")]
		public string EPiServerVersion
		{
			get { return _selectedSiteEPiServerVersion.Value; }
			set { _selectedSiteEPiServerVersion.Value = value; }
		}

		/// <summary>
		/// Path of the site that is selected
		/// </summary>
		[WizardSummaryItem(DescriptionResourceId = "SelectedSitePath", CategoryResourceId = "SiteSettings")]
		public string SitePath
		{
			get { return _selectedSitePath.Value; }
			set { _selectedSitePath.Value = value; }
		}

        /// <summary>
        /// List of all selected modules
        /// </summary>
        [WizardSummaryItem(DescriptionResourceId = "SelectedModules", CategoryResourceId = "ModuleSettings")]
        public IList<InstallationAction> SelectedActions { get; set; }
    }
}
