/*
 * Shows one project's details and its revisions in a grid. It passes the project and a chosen
 * revision on to the scope, pricing and proposal pages. The constructor binds the project and
 * loads the grid. It disables the page when the license isn't active, and every handler returns
 * early without a project.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using JalroRex.Core.Models;
using JalroRex.AppCore.Auth;

namespace JalroRex.UI.Pages;

public partial class ProjectPage : Page
{
    private readonly AppServices _services;
    private ProjectHeader? _project;
    private RevisionHeader? _revision;

    public ProjectPage(AppServices services, (ProjectHeader? Project, RevisionHeader? Revision) ctx)
    {
        InitializeComponent();
        _services = services;
        _project = ctx.Project;
        _revision = ctx.Revision;

        // Without a project the whole page content is swapped for a prompt, so the grid and
        // buttons never appear.
        if (_project is null)
        {
            Content = new TextBlock { Text = "Open a project from Dashboard first.", Margin = new Thickness(14) };
            return;
        }

        DataContext = _project;
        RefreshRevisions();

        var session = _services.Auth.CurrentSession;
        // A missing session gives null here, which also differs from Active, so the page is
        // disabled then too.
        if (session?.LicenseStatus != LicenseStatus.Active)
        {
            IsEnabled = false;
        }
    }

    private void RefreshRevisions()
    {
        if (_project is null) return;
        // ToArray hands the grid a fixed snapshot, so a newly created revision only shows up after
        // this runs again.
        var revs = _services.Projects.GetRevisions(_project.ProjectId).ToArray();
        RevisionsGrid.ItemsSource = revs;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_project is null) return;
        // This is the same instance set as DataContext, so values that bindings write into it are
        // what get saved.
        _services.Projects.UpdateProject(_project);
        MessageBox.Show("Project saved.", "JALROREX");
    }

    private void NewRevision_Click(object sender, RoutedEventArgs e)
    {
        if (_project is null) return;
        _services.Projects.CreateRevisionFrom(_project.ProjectId, null, "New Revision");
        RefreshRevisions();
    }

    private void OpenScope_Click(object sender, RoutedEventArgs e)
    {
        if (_project is null) return;
        // With no row selected, the first revision from GetRevisions is passed instead, which is
        // null when the project has none.
        var selectedRevision = RevisionsGrid.SelectedItem as RevisionHeader ?? _services.Projects.GetRevisions(_project.ProjectId).FirstOrDefault();
        NavigationService?.Navigate(new ScopePage(_services, (_project, selectedRevision)));
    }

    private void OpenPricing_Click(object sender, RoutedEventArgs e)
    {
        if (_project is null) return;
        var selectedRevision = RevisionsGrid.SelectedItem as RevisionHeader ?? _services.Projects.GetRevisions(_project.ProjectId).FirstOrDefault();
        NavigationService?.Navigate(new PricingPage(_services, (_project, selectedRevision)));
    }

    private void OpenProposal_Click(object sender, RoutedEventArgs e)
    {
        if (_project is null) return;
        // A null revision here makes ProposalPage show its revision prompt instead of the
        // settings.
        var selectedRevision = RevisionsGrid.SelectedItem as RevisionHeader ?? _services.Projects.GetRevisions(_project.ProjectId).FirstOrDefault();
        NavigationService?.Navigate(new ProposalPage(_services, (_project, selectedRevision)));
    }
}
