namespace EPiServer.Search.Install.Properties
{
	using System.Drawing;
	using System.Globalization;
	using System.IO;
	using System.Resources;

	/// <summary>
	/// A strongly-typed resource class, for looking up localized strings, etc.
	/// </summary>
	internal class Resources
	{
		private static ResourceManager resourceMan;

		private static CultureInfo resourceCulture;

		internal Resources()
		{
		}

		/// <summary>
		/// Returns the cached ResourceManager instance used by this class.
		/// </summary>
		internal static ResourceManager ResourceManager
		{
			get
			{
				if (object.ReferenceEquals(resourceMan, null))
				{
					resourceMan = new ResourceManager("EPiServer.Search.Install.Properties.Resources", typeof(Resources).Assembly);
				}
				return resourceMan;
			}
		}


		/// <summary>
		/// Looks up a localized string similar to Index folder.
		/// </summary>
		internal static string IndexDirectory
		{
			get { return ResourceManager.GetString("IndexDirectory", resourceCulture); }
		}

		/// <summary>
		/// Looks up a localized string similar to Folder for the search index:.
		/// </summary>
		internal static string IndexStoreFolder
		{
			get { return ResourceManager.GetString("IndexStoreFolder", resourceCulture); }
		}

		/// <summary>
		/// Looks up a localized string similar to Module settings.
		/// </summary>
		internal static string ModuleSettings
		{
			get { return ResourceManager.GetString("ModuleSettings", resourceCulture); }
		}

		/// <summary>
		/// Looks up a localized string similar to Install Search on an existing site.
		/// </summary>
		internal static string NewInstallOnExistingSiteWizardTitle
		{
			get { return ResourceManager.GetString("NewInstallOnExistingSiteWizardTitle", resourceCulture); }
		}

		/// <summary>
		/// Looks up a localized string similar to Search.
		/// </summary>
		internal static string ProductName
		{
			get { return ResourceManager.GetString("ProductName", resourceCulture); }
		}

		/// <summary>
		/// Looks up a localized string similar to Selected modules.
		/// </summary>
		internal static string SelectedModules
		{
			get { return ResourceManager.GetString("SelectedModules", resourceCulture); }
		}

		/// <summary>
		/// Looks up a localized string similar to Site name.
		/// </summary>
		internal static string SelectedSiteName
		{
			get { return ResourceManager.GetString("SelectedSiteName", resourceCulture); }
		}

		/// <summary>
		/// Looks up a localized string similar to Site version.
		/// </summary>
		internal static string SelectedSiteNameVersion
		{
			get { return ResourceManager.GetString("SelectedSiteNameVersion", resourceCulture); }
		}

		/// <summary>
		/// Looks up a localized string similar to Site path.
		/// </summary>
		internal static string SelectedSitePath
		{
			get { return ResourceManager.GetString("SelectedSitePath", resourceCulture); }
		}

		/// <summary>
		/// Looks up a localized string similar to Site settings.
		/// </summary>
		internal static string SiteSettings
		{
			get { return ResourceManager.GetString("SiteSettings", resourceCulture); }
		}

		/// <summary>
		/// Looks up a localized string similar to Ready to install.
		/// </summary>
		internal static string SummaryTitleReadyToInstall
		{
			get { return ResourceManager.GetString("SummaryTitleReadyToInstall", resourceCulture); }
		}

		/// <summary>
		/// Looks up a localized string similar to Search installer {0}.
		/// </summary>
		internal static string WizardFrameFormTitleFormat
		{
			get { return ResourceManager.GetString("WizardFrameFormTitleFormat", resourceCulture); }
		}

		/// <summary>
		/// Looks up the banner image of the wizard.
		/// </summary>
		internal static Bitmap wizardTitleBar
		{
			get { return new Bitmap(new MemoryStream((byte[])ResourceManager.GetObject("wizardTitleBar", resourceCulture))); }
		}
	}
}
