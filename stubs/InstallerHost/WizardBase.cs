// Stand-in for the installer framework that hosts the install wizards: the wizard window, which
// shows its pages one after another, and its summary page.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;

namespace EPiServer.Install.UI
{
    public class WizardBase : Form
    {
        public enum WizardType
        {
            Install
        }

        private readonly PictureBox _banner = new PictureBox() { Dock = DockStyle.Top, Height = 60, SizeMode = PictureBoxSizeMode.StretchImage };
        private readonly Label _title = new Label() { Dock = DockStyle.Top, Height = 30, Font = new Font(FontFamily.GenericSansSerif, 12, FontStyle.Bold) };
        private readonly Panel _pagePanel = new Panel() { Dock = DockStyle.Fill, Padding = new Padding(10) };
        private readonly Button _back = new Button() { Text = "< Back" };
        private readonly Button _next = new Button() { Text = "Next >" };
        private readonly Button _finish = new Button() { Text = "Finish" };
        private readonly Button _cancel = new Button() { Text = "Cancel", DialogResult = DialogResult.Cancel };
        private int _pageIndex = -1;

        public WizardBase()
        {
            Width = 600;
            var buttons = new FlowLayoutPanel() { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft };
            buttons.Controls.AddRange(new Control[] { _cancel, _finish, _next, _back });
            Controls.Add(_pagePanel);
            Controls.Add(buttons);
            Controls.Add(_title);
            Controls.Add(_banner);
            CancelButton = _cancel;
            _back.Click += (sender, e) => GoBack();
            _next.Click += (sender, e) => GoNext();
            _finish.Click += (sender, e) => FinishWizard();
        }

        public string Title
        {
            get { return _title.Text; }
            set { _title.Text = value; }
        }

        public WizardType TypeOfWizard { get; set; }

        /// <summary>Whether a summary page follows the wizard's own pages.</summary>
        public bool ShowSummaryPage { get; set; }

        public IList<Control> Pages { get; } = new List<Control>();

        /// <summary>The summary page, once the wizard's own pages are done.</summary>
        public ListView SummaryPage { get; private set; }

        public Control CurrentPage => _pageIndex >= 0 && _pageIndex < Pages.Count ? Pages[_pageIndex] : SummaryPage;

        public void SetBannerImage(Image image)
        {
            _banner.Image = image;
        }

        public void SetWindowTitle(string title)
        {
            Text = title;
        }

        /// <summary>Adds the wizard's pages, before the first one is shown.</summary>
        protected virtual void PreShow()
        {
        }

        /// <summary>Reads the pages, once they are done.</summary>
        protected virtual void PostShow()
        {
        }

        /// <summary>Runs the wizard as the installer does: its pages, the summary page, and OK after Finish.</summary>
        public DialogResult RunWizard()
        {
            Start();
            return ShowDialog();
        }

        /// <summary>Adds the pages and shows the first one.</summary>
        public void Start()
        {
            PreShow();
            ShowPage(0);
        }

        public void GoBack()
        {
            ShowPage((CurrentPage == SummaryPage ? Pages.Count : _pageIndex) - 1);
        }

        /// <summary>After the last of the wizard's own pages, the pages are read and the summary page shows what they hold.</summary>
        public void GoNext()
        {
            if (_pageIndex < Pages.Count - 1)
            {
                ShowPage(_pageIndex + 1);
                return;
            }
            PostShow();
            SummaryPage = CreateSummaryPage();
            ShowPage(Pages.Count);
        }

        public void FinishWizard()
        {
            if (CurrentPage != SummaryPage)
                PostShow();
            DialogResult = DialogResult.OK;
            Close();
        }

        private void ShowPage(int index)
        {
            _pageIndex = index;
            _pagePanel.Controls.Clear();
            Control page = CurrentPage;
            page.Dock = DockStyle.Fill;
            _pagePanel.Controls.Add(page);
            bool lastOwnPage = _pageIndex == Pages.Count - 1;
            _back.Enabled = _pageIndex > 0;
            _next.Enabled = _pageIndex < Pages.Count - 1 || (lastOwnPage && ShowSummaryPage);
            _finish.Enabled = page == SummaryPage || (lastOwnPage && !ShowSummaryPage);
        }

        /// <summary>Lists the summary items of this wizard and of its summary extensions: category, description and value.</summary>
        private ListView CreateSummaryPage()
        {
            var summary = new ListView() { View = View.Details, FullRowSelect = true };
            summary.Columns.Add("Category", 150);
            summary.Columns.Add("Setting", 150);
            summary.Columns.Add("Value", 250);
            AddSummaryItems(summary, this);
            foreach (PropertyInfo extension in GetType().GetProperties().Where(property => property.IsDefined(typeof(WizardSummaryExtensionAttribute), true)))
            {
                object value = extension.GetValue(this, null);
                if (value != null)
                    AddSummaryItems(summary, value);
            }
            string titleId = GetType().GetCustomAttribute<WizardSummaryAttribute>()?.TitleResourceId;
            if (titleId != null)
                Title = GetText(GetType(), titleId);
            return summary;
        }

        private static void AddSummaryItems(ListView summary, object source)
        {
            foreach (PropertyInfo property in source.GetType().GetProperties())
            {
                var item = property.GetCustomAttribute<WizardSummaryItemAttribute>();
                if (item == null)
                    continue;
                object value = property.GetValue(source, null);
                string text = value is IEnumerable && !(value is string) ? string.Join(", ", ((IEnumerable)value).Cast<object>()) : Convert.ToString(value);
                summary.Items.Add(new ListViewItem(new[] { GetText(source.GetType(), item.CategoryResourceId), GetText(source.GetType(), item.DescriptionResourceId), text }));
            }
        }

        /// <summary>A text from the resources that the type's WizardSummary attribute names.</summary>
        private static string GetText(Type type, string resourceId)
        {
            Type resources = type.GetCustomAttribute<WizardSummaryAttribute>()?.ResourcesClass;
            var manager = (ResourceManager)resources?.GetProperty("ResourceManager", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null, null);
            return manager?.GetString(resourceId) ?? resourceId;
        }
    }
}
