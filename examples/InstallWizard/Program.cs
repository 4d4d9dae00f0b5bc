// The installer's part for the install wizard: it hands the wizard the sites given on the
// command line, shows it, and prints what the wizard read once it is finished.
using EPiServer.Install.UI.Controls;
using EPiServer.Search.Install.Wizards;
using System;
using System.Linq;
using System.Windows.Forms;

class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length == 0 || args.Length % 3 != 0)
        {
            Console.Error.WriteLine("usage: InstallWizard.exe <site name> <version> <folder> [<site name> <version> <folder> ...]");
            return 2;
        }
        SelectSiteControl.Applications = Enumerable.Range(0, args.Length / 3)
            .Select(i => new SiteApplication() { SiteName = args[3 * i], EPiServerVersion = new Version(args[3 * i + 1]), PhysicalPath = args[3 * i + 2] })
            .ToList();

        var wizard = new SelectSiteWizard();
        if (wizard.RunWizard() != DialogResult.OK)
        {
            Console.WriteLine("The wizard was cancelled.");
            return 1;
        }
        Console.WriteLine("Site name: " + wizard.Site.SiteName);
        Console.WriteLine("Site version: " + wizard.Site.EPiServerVersion);
        Console.WriteLine("Site path: " + wizard.Site.SitePath);
        Console.WriteLine("Index directory: " + wizard.IndexDirectory);
        return 0;
    }
}
