/*
 * Drives the site-selection wizard against two site folders under a fresh temp directory; one of
 * them has the indexing service's assembly in its bin folder. The constructor sets the static
 * application list before starting the wizard, because the site page fills its list box from that
 * list once, when the page is first placed in the window. The tests then step through the pages
 * with GoNext and FinishWizard and check the listed sites, the summary rows, the values the wizard
 * keeps and the window title.
 */
using EPiServer.Install.UI.Controls;
using EPiServer.Search.Install.Controls;
using EPiServer.Search.Install.Wizards;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public sealed class SelectSiteWizardTests : IDisposable
{
    readonly string _root = Path.Combine(Path.GetTempPath(), "wizard-tests-" + Guid.NewGuid().ToString("N"));
    readonly SiteApplication _plain;
    readonly SiteApplication _installed;
    readonly SelectSiteWizard _wizard;

    public SelectSiteWizardTests()
    {
        _plain = new SiteApplication() { SiteName = "Plain", EPiServerVersion = new Version(7, 5, 1), PhysicalPath = Path.Combine(_root, "plain") };
        _installed = new SiteApplication() { SiteName = "Installed", EPiServerVersion = new Version(8, 0), PhysicalPath = Path.Combine(_root, "installed") };
        Directory.CreateDirectory(_plain.PhysicalPath);
        Directory.CreateDirectory(Path.Combine(_installed.PhysicalPath, "bin"));
        File.WriteAllText(Path.Combine(_installed.PhysicalPath, "bin", "EPiServer.Search.IndexingService.dll"), "");
        // The installed site comes first, so the single result in the first test depends on the
        // wizard's filter rather than on list order.
        SelectSiteControl.Applications = new List<SiteApplication> { _installed, _plain };

        _wizard = new SelectSiteWizard();
        _wizard.Start();
        // Show does not block the way RunWizard's ShowDialog does, so the constructor returns and
        // the tests move through the pages themselves.
        _wizard.Show();
    }

    [Fact]
    public void OnlySitesWithoutTheIndexingServiceAreListed()
    {
        var sitePage = (SelectSiteControl)_wizard.CurrentPage;

        Assert.Equal(new[] { _plain }, sitePage.ListedApplications);
    }

    [Fact]
    public void FinishingKeepsThePickedSiteAndFolderAndTheSummaryShowsThem()
    {
        string indexFolder = Path.Combine(_root, "index");
        ((SelectSiteControl)_wizard.CurrentPage).SelectedApplication = _plain;
        _wizard.GoNext();
        ((FolderPathControl)_wizard.CurrentPage).Path = indexFolder;
        _wizard.GoNext();

        Assert.Equal("Ready to install", _wizard.Title);
        // Each row becomes "Category|Setting|Value", joining the three columns that the summary
        // page adds.
        var rows = _wizard.SummaryPage.Items.Cast<ListViewItem>().Select(item => string.Join("|", item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(sub => sub.Text))).ToList();
        Assert.Contains("Site settings|Index folder|" + indexFolder, rows);
        Assert.Contains("Site settings|Site name|Plain", rows);
        // new Version(7, 5, 1) prints as "7.5.1", so the value column shows all three parts.
        Assert.Contains("Site settings|Site version|7.5.1", rows);
        Assert.Contains("Site settings|Site path|" + _plain.PhysicalPath, rows);

        // The current page is the summary page, so PostShow does not run again, and the values
        // read at the last GoNext are the ones checked below.
        _wizard.FinishWizard();

        Assert.Equal(DialogResult.OK, _wizard.DialogResult);
        Assert.Equal(("Plain", "7.5.1", _plain.PhysicalPath, indexFolder), (_wizard.Site.SiteName, _wizard.Site.EPiServerVersion, _wizard.Site.SitePath, _wizard.IndexDirectory));
    }

    [Fact]
    public void TheWindowTitleCarriesTheAssemblysVersion()
    {
        // The expected text is built from the assembly's own version, so it matches whatever
        // version the test runs against.
        Assert.Equal("Search installer " + typeof(SelectSiteWizard).Assembly.GetName().Version, _wizard.Text);
    }

    public void Dispose()
    {
        _wizard.Dispose();
        Directory.Delete(_root, true);
    }
}
