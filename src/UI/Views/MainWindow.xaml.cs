using System.Windows;
using JalroRex.Core.Models;
using JalroRex.UI.Pages;

namespace JalroRex.UI.Views;

/// <summary>
/// The shell: a header with the open project, its revision and grand total, navigation buttons,
/// and a frame hosting the pages. It keeps the open project and revision and hands them to the
/// pages as their context.
/// </summary>
public partial class MainWindow : Window
{
    private readonly AppServices _services;
    private ProjectHeader? _project;
    private RevisionHeader? _revision;

    public MainWindow(AppServices services)
    {
        InitializeComponent();
        _services = services;
        RefreshHeader();
        MainFrame.Navigate(new DashboardPage(_services, OpenProject));
    }

    /// <summary>
    /// Opens the project with its latest revision and shows its project page.
    /// </summary>
    private void OpenProject(ProjectHeader project)
    {
        _project = project;
        // GetRevisions lists the highest revision number first.
        _revision = _services.Projects.GetRevisions(project.ProjectId).FirstOrDefault();
        RefreshHeader();
        MainFrame.Navigate(new ProjectPage(_services, (_project, _revision)));
    }

    public void RefreshHeader()
    {
        if (_project is null || _revision is null)
        {
            HeaderText.Text = "No project open";
            return;
        }

        var totals = _services.Totals.ComputeTotals(_project, _revision);
        HeaderText.Text = $"{_project.JobName}  •  {_revision.RevisionName}  •  Grand Total {totals.GrandTotal:C}";
    }

    private void Dashboard_Click(object sender, RoutedEventArgs e) => MainFrame.Navigate(new DashboardPage(_services, OpenProject));

    private void Project_Click(object sender, RoutedEventArgs e) => MainFrame.Navigate(new ProjectPage(_services, (_project, _revision)));

    private void Scope_Click(object sender, RoutedEventArgs e) => MainFrame.Navigate(new ScopePage(_services, (_project, _revision)));

    private void Pricing_Click(object sender, RoutedEventArgs e) => MainFrame.Navigate(new PricingPage(_services, (_project, _revision)));

    private void Proposal_Click(object sender, RoutedEventArgs e) => MainFrame.Navigate(new ProposalPage(_services, (_project, _revision)));

    private void Settings_Click(object sender, RoutedEventArgs e) => MainFrame.Navigate(new SettingsPage(_services));
}
