using System.Windows;
using System.Windows.Controls;
using JalroRex.Core.Models;
using JalroRex.Core.Services;

namespace JalroRex.UI.Pages;

/// <summary>
/// Lists the projects, creates and opens them, and exchanges bids with the bid server at
/// Settings.Current.RemoteBidApiUrl using the signed-in session's access token.
/// </summary>
public partial class DashboardPage : Page
{
    private readonly AppServices _services;
    private readonly Action<ProjectHeader> _openProject;

    public DashboardPage(AppServices services, Action<ProjectHeader> openProject)
    {
        InitializeComponent();
        _services = services;
        _openProject = openProject;
        RefreshProjects();
    }

    private string ApiUrl => _services.Settings.Current.RemoteBidApiUrl;

    /// <summary>
    /// With no session the token is empty, and requests go without an Authorization header.
    /// </summary>
    private string AccessToken => _services.Auth.CurrentSession?.AccessToken ?? "";

    private void RefreshProjects()
    {
        ProjectsGrid.ItemsSource = _services.Projects.GetProjects();
    }

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        var jobName = NewJobNameTxt.Text.Trim();
        if (string.IsNullOrWhiteSpace(jobName))
        {
            MessageBox.Show("Enter a job name for the new project.", "JALROREX");
            return;
        }

        var project = _services.Projects.CreateProject(new ProjectHeader { JobName = jobName });
        NewJobNameTxt.Clear();
        _openProject(project);
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        if (ProjectsGrid.SelectedItem is ProjectHeader project)
            _openProject(project);
    }

    private async void Upload_Click(object sender, RoutedEventArgs e)
    {
        if (ProjectsGrid.SelectedItem is not ProjectHeader project)
        {
            MessageBox.Show("Select a project to upload.", "JALROREX");
            return;
        }

        // The project was picked before the request starts, so changing the selection while it
        // runs does not change what is uploaded.
        await BidRequestAsync("Upload failed", async () =>
        {
            var package = _services.Projects.ExportBidPackage(project, _services.Settings.Current);
            var bidId = await _services.RemoteBids.UploadBidAsync(ApiUrl, AccessToken, package);
            // The remote id is stored only after the server returns one, so a failed upload leaves
            // it as it was.
            _services.Projects.SetRemoteBidId(project.ProjectId, bidId);
            RefreshProjects();
            MessageBox.Show($"Project uploaded as bid {bidId}.", "JALROREX");
        });
    }

    private async void ListBids_Click(object sender, RoutedEventArgs e)
    {
        await BidRequestAsync("Could not list bids", async () =>
            BidsList.ItemsSource = await _services.RemoteBids.ListBidsAsync(ApiUrl, AccessToken));
    }

    private async void Download_Click(object sender, RoutedEventArgs e)
    {
        if (BidsList.SelectedItem is not RemoteBidSummary summary)
        {
            MessageBox.Show("Select a bid to download.", "JALROREX");
            return;
        }

        await BidRequestAsync("Download failed", async () =>
        {
            var package = await _services.RemoteBids.DownloadBidAsync(ApiUrl, AccessToken, summary.BidId);
            // Only the project is used from the import result.
            var (project, _) = _services.Projects.ImportBidPackage(package);
            RefreshProjects();
            MessageBox.Show($"Bid downloaded as project '{project.JobName}'.", "JALROREX");
        });
    }

    /// <summary>
    /// Runs a bid server request; a rejected sign-in shows its own message, any other failure is
    /// shown after the action's name.
    /// </summary>
    private static async Task BidRequestAsync(string failure, Func<Task> request)
    {
        // Every exception from the request is caught here, so none escapes the async void click
        // handlers. The sign-in catch must stay ahead of the general one, which would also take
        // it.
        try
        {
            await request();
        }
        catch (RemoteBidAuthenticationException ex)
        {
            MessageBox.Show(ex.Message, "JALROREX");
        }
        catch (Exception ex)
        {
            MessageBox.Show($"{failure}: {ex.Message}", "JALROREX");
        }
    }
}
