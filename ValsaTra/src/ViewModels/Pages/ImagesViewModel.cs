/*
 * Shows stored capture sessions on a page and lets the user delete single images after confirming,
 * export a selected session's images to a chosen folder, or resume that session on the offline
 * capture page. Sessions are loaded each time the page is navigated to: the image service search
 * runs on a background thread, the results are wrapped as session view models, and the previous
 * selection is restored when possible. Changing the selected session re-evaluates whether the
 * export and resume commands can run.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using ValsaTra.Services;
using ValsaTra.Views.Pages;
using RenveLio.Models.Input;
using RenveLio.Models.Output;
using RenveLio.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Linq;
using Wpf.Ui;
using Wpf.Ui.Controls;
using Wpf.Ui.Extensions;

namespace ValsaTra.ViewModels.Pages;

public partial class ImagesViewModel : ObservableObject, INavigationAware
{
    private readonly IImageService _imageService;
    private readonly IContentDialogService _contentDialogService;
    private readonly INavigationService _navigationService;
    private readonly INavigationContextService _navigationContextService;
    private readonly OfflineCaptureViewModel _offlineCaptureViewModel;

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private ObservableCollection<CaptureSessionViewModel> _sessions = new();
    [NotifyCanExecuteChangedFor(nameof(ExportImagesCommand))]
    [NotifyCanExecuteChangedFor(nameof(ResumeSessionCommand))]
    [ObservableProperty] private CaptureSessionViewModel? _selectedSession;

    public ImagesViewModel(IImageService imageService, IContentDialogService contentDialogService,
        INavigationService navigationService, INavigationContextService navigationContextService,
        OfflineCaptureViewModel offlineCaptureViewModel)
    {
        _imageService = imageService;
        _contentDialogService = contentDialogService;
        _navigationService = navigationService;
        _navigationContextService = navigationContextService;
        _offlineCaptureViewModel = offlineCaptureViewModel;
    }

    /// <summary>
    /// Starts the load without waiting for it, so the sessions list fills in once the background
    /// search finishes.
    /// </summary>
    public void OnNavigatedTo()
    {
        LoadSessions();
    }

    public void OnNavigatedFrom()
    {
    }

    [RelayCommand]
    private async Task DeleteImage(ImageCaptureResult imageCaptureResult)
    {
        if(SelectedSession == null)
        {
            return;
        }
        var result = await _contentDialogService.ShowSimpleDialogAsync(new SimpleContentDialogCreateOptions()
        {
            Title = "Are you sure?",
            Content = "Are you sure you want to delete this image?",
            PrimaryButtonText = "Yes",
            CloseButtonText = "No"
        });
        // Any result other than the primary button, such as closing the dialog, leaves the image
        // untouched.
        if(result == ContentDialogResult.Primary)
        {
            var deleted = _imageService.DeleteById(imageCaptureResult.Id);
            if (deleted.IsSuccess)
            {
                // The image is removed from the list only when the service reports that the delete
                // succeeded.
                SelectedSession.Images.Remove(imageCaptureResult);
            }

            // This check runs even after a failed delete, so a session whose image list is already
            // empty is dropped from the list.
            if (SelectedSession.Images.Count == 0)
            {
                Sessions.Remove(SelectedSession);
            }
        }
    }

    [RelayCommand(CanExecute = nameof(CanResumeSession))]
    private void ResumeSession()
    {
        if(SelectedSession == null) return;
        // The context is set before navigating so the capture page can pick up the session being
        // resumed.
        _navigationContextService.SetContext(SelectedSession.CaptureSessionSearchResult);
        _navigationService.Navigate(typeof(OfflineCapturePage));
    }

    private bool CanResumeSession() => SelectedSession != null;

    [RelayCommand(CanExecute = nameof(CanExportImages))]
    private async Task ExportImages()
    {
        var folderPicker = new OpenFolderDialog
        {
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            Title = "Select a folder to export images to"
        };
        if (folderPicker.ShowDialog() != true)
        {
            return;
        }

        if (folderPicker.FolderNames.Length == 0)
        {
            return;
        }

        var outputFolder = folderPicker.FolderNames[0];
        
        await Task.Run(() =>
        {
            // Images whose lookup fails are skipped and the rest are still exported.
            foreach (var image in SelectedSession!.Images)
            {
                var imageFile = _imageService.GetImageById(image.Id);
                if(imageFile.IsFailed)
                {
                    continue;
                }

                using (var imageStream = imageFile.Value.Content)
                {
                    // Each file is named from the image metadata, so a file of the same name in
                    // the folder is overwritten.
                    using (var outputFile = File.Create(Path.Combine(outputFolder, imageFile.Value.Metadata.FileName)))
                    {
                        // Rewinds the stream so the copy starts at the first byte, wherever the
                        // stream was left.
                        imageStream.Seek(0, SeekOrigin.Begin);
                        imageStream.CopyTo(outputFile);
                    }
                }
            }
        });
        // Runs only after every image has been written, since the background loop is awaited
        // first.
        System.Diagnostics.Process.Start("explorer.exe", outputFolder);
    }

    private bool CanExportImages() => SelectedSession != null;

    private async Task LoadSessions()
    {
        // This guard stops a second navigation from starting another search while one is still
        // running.
        if (IsLoading)
        {
            return;
        }

        IsLoading = true;

        var sessions = await Task.Run(() => _imageService.Search(new CaptureSessionCriteria()
        {
            IncludeUploaded = true,
        }));
        Sessions = new ObservableCollection<CaptureSessionViewModel>(sessions.Select(session => new CaptureSessionViewModel(session)));
        var existingSession = SelectedSession;
        // Clearing first and then matching by Equals selects the equivalent item in the new
        // collection instead of keeping the old object. For example, if the old selection is still
        // returned it is selected again; otherwise the first session is used. An empty result
        // leaves the selection null, which disables export and resume.
        SelectedSession = null;
        if (existingSession != null)
        {
            SelectedSession = Sessions.FirstOrDefault(session => session.Equals(existingSession));
        }

        if (SelectedSession == null)
        {
            //Select first session
            SelectedSession = Sessions.FirstOrDefault();
        }

        IsLoading = false;
    }

}
