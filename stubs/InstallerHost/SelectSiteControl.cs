// Stand-in for the installer framework that hosts the install wizards: the page on which the
// user picks one of the web applications that the installer found.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace EPiServer.Install.UI.Controls
{
    /// <summary>A web application that the installer found.</summary>
    public class SiteApplication
    {
        public string SiteName { get; set; }
        public Version EPiServerVersion { get; set; }
        public string PhysicalPath { get; set; }

        public override string ToString()
        {
            return SiteName + " " + EPiServerVersion + " (" + PhysicalPath + ")";
        }
    }

    public class SelectSiteControl : UserControl
    {
        private readonly Label _label = new Label() { Dock = DockStyle.Top, Height = 30 };
        private readonly ListBox _applications = new ListBox() { Dock = DockStyle.Fill };
        private string _productName;

        public SelectSiteControl(WizardBase wizard)
        {
            Controls.Add(_applications);
            Controls.Add(_label);
        }

        /// <summary>The web applications that the installer found; the host's part gives them.</summary>
        public static IList<SiteApplication> Applications { get; set; } = new List<SiteApplication>();

        public string ProductName
        {
            get { return _productName; }
            set
            {
                _productName = value;
                _label.Text = "Select the site to install " + value + " on:";
            }
        }

        /// <summary>Whether the picked site's database connection is to be checked.</summary>
        public bool ValidateDatabaseConnection { get; set; }

        /// <summary>Which applications the page lists; all of them when null.</summary>
        public Func<SiteApplication, bool> ShouldListApplication { get; set; }

        /// <summary>The applications that the page lists.</summary>
        public IList<SiteApplication> ListedApplications => _applications.Items.Cast<SiteApplication>().ToList();

        public SiteApplication SelectedApplication
        {
            get { return _applications.SelectedItem as SiteApplication; }
            set { _applications.SelectedItem = value; }
        }

        /// <summary>The list is filled when the page is shown, after the wizard has set its filter.</summary>
        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            if (Parent == null || _applications.Items.Count > 0)
                return;
            foreach (SiteApplication application in Applications.Where(app => ShouldListApplication == null || ShouldListApplication(app)))
                _applications.Items.Add(application);
        }
    }
}
