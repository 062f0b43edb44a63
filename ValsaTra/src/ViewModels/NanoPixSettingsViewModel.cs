/*
 * Manages the NanoPix settings page: it loads the enabled and contrast flags from the settings
 * service, saves them back, and then refreshes devices. It also keeps the sensor calibration
 * folders under the NanoPix sensors folder in step with an observable list of their names. Adding
 * a sensor copies the folder that holds a chosen config.ini into that folder and then opens the
 * rename prompt. Deleting and renaming change the folder on disk first and then update the list.
 * The delete and rename commands can run only while a sensor folder is selected.
 */
using ValsaTra.Views.Windows;
using RenveLio;
using RenveLio.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FluentResults;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Wpf.Ui;
using Wpf.Ui.Controls;
using Wpf.Ui.Extensions;
using RenveLio.ValueObjects;

namespace ValsaTra.ViewModels;


public partial class NanoPixSettingsViewModel : ObservableObject
{
    private readonly ILogger _logger;
    private readonly ISettingsService _settingsService;
    private readonly ISnackbarService _snackbarService;
    private readonly NanoPixSettings _nanoPixSettings;
    private readonly IContentDialogService _contentDialogService;
    private readonly IDeviceService _deviceService;


    [ObservableProperty]
    private bool _enabled;

    [ObservableProperty]
    private bool _optimizeContrast;

    /// <summary>
    /// Each change to the selection makes the delete and rename commands query HasSelectedSensor
    /// again, so their buttons turn on or off with the selection.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DeleteSensorFolderCommand))]
    [NotifyCanExecuteChangedFor(nameof(RenameSensorCommand))]
    private string _selectedSensorFolder;



    public NanoPixSettingsViewModel(ILogger logger, ISettingsService settingsService, ISnackbarService snackbarService, IContentDialogService contentDialogService, IDeviceService deviceService)
    {
        _logger = logger;
        _settingsService = settingsService;
        _snackbarService = snackbarService;
        _contentDialogService = contentDialogService;
        _deviceService = deviceService;

        // The folder list is read from disk before settings load; if the sensors folder is
        // missing, Directory.EnumerateDirectories throws and the view model is not built.
        SensorFolders = new ObservableCollection<string>(getSensorFolders());

        _nanoPixSettings = _settingsService.GetNanoPixSettings();
        Enabled = _nanoPixSettings.Enabled;
        OptimizeContrast = _nanoPixSettings.OptimizeContrast;

    }




    public ObservableCollection<string> SensorFolders { get; private set; }

    /// <summary>
    /// Guards both folder commands, but the commands act on their own parameter rather than on
    /// SelectedSensorFolder.
    /// </summary>
    public bool HasSelectedSensor => SelectedSensorFolder != null;



    [RelayCommand]
    private async Task Save()
    {
        // Settings are fetched again and only two fields are overwritten, so any other NanoPix
        // setting keeps its stored value.
        NanoPixSettings settings = _settingsService.GetNanoPixSettings();
        settings.Enabled = Enabled;
        settings.OptimizeContrast = OptimizeContrast;

        Result result = await _settingsService.Save(settings);
        if (result.IsFailed)
        {
            // Each error shows its own danger snackbar, so three errors give three snackbars.
            result.Errors.ForEach(e =>
            {
                _snackbarService.Show("Error", e.Message, ControlAppearance.Danger, null, _snackbarService.DefaultTimeOut);
            });
        }
        else
        {
            // Devices are refreshed only after a successful save, before the success message
            // appears.
            await _deviceService.RefreshDevicesAsync();

            _snackbarService.Show("Success", "Settings saved successfully.", ControlAppearance.Success, null, _snackbarService.DefaultTimeOut);
        }


    }


    [RelayCommand]
    private void OpenSensorsFolder()
    {
        _logger.Information($"NanoPixSettingsViewModel => Opening file explorer with path {AppConstants.NANOPIX_SENSORS_FOLDER}");
        Process.Start("explorer.exe", AppConstants.NANOPIX_SENSORS_FOLDER);
    }


    [RelayCommand]
    private async Task AddSensorFolder()
    {
        OpenFileDialog openFileDialog = new OpenFileDialog
        {
            CheckFileExists = true,
            CheckPathExists = true,
            Filter = "Config Files (config.ini)|config.ini",
            FilterIndex = 0,
        };



        // The dialog offers only files named config.ini, and CheckFileExists stops the user from
        // typing a path that does not exist.
        if (openFileDialog.ShowDialog() == DialogResult.OK)
        {
            try
            {
                string sourcePath = Path.GetDirectoryName(openFileDialog.FileName);
                // The sensor's name is the name of the folder that holds config.ini; picking
                // C:\cal\S123\config.ini gives source C:\cal\S123 and name S123.
                string sourceFolderName = Path.GetFileName(sourcePath);

                // A config.ini at a drive root yields source C:\ with an empty folder name, so
                // nothing is copied.
                if (string.IsNullOrEmpty(sourcePath) || string.IsNullOrEmpty(sourceFolderName))
                {
                    _logger.Warning($"NanoPixSettingsViewModel =>  Cannot add calibration files, missing source path ({sourcePath})");
                    return;
                }

                _logger.Information($"NanoPixSettingsViewModel => Adding sensor from path {sourcePath}");

                string destinationPath = Path.Combine(AppConstants.NANOPIX_SENSORS_FOLDER, sourceFolderName);

                // Existing sensors are never merged or overwritten; the user must delete the
                // folder and add it again.
                if (Directory.Exists(destinationPath))
                {
                    await _contentDialogService.ShowSimpleDialogAsync(new SimpleContentDialogCreateOptions()
                    {
                        Title = "Sensor Files Installed",
                        Content = $"The calibration files for {sourceFolderName} are already installed.\nTo re-install, please delete them first.",
                        CloseButtonText = "Ok",
                    });

                    return;
                }
                else
                {
                    _logger.Debug($"NanoPixSettingsViewModel => Copying files from {sourcePath} to {destinationPath}");

                    // The name is added and the rename prompt opens only when at least one file
                    // was copied; with zero files the list stays unchanged.
                    if (CopyFolderRecursive(new DirectoryInfo(sourcePath), new DirectoryInfo(destinationPath)) > 0)
                    {
                        SensorFolders.Add(sourceFolderName);

                        // This is called directly, so it runs whatever the current selection is.
                        RenameSensor(sourceFolderName);
                    }                       
                }


            }
            catch (Exception ex)
            {
                _logger.Error(ex, "NanoPixSettingsViewModel => Exception while adding sensor");
                _snackbarService.Show("Error", "Sensor Folder could not be added.", ControlAppearance.Danger, null, _snackbarService.DefaultTimeOut);
            }
        }
    }



    [RelayCommand(CanExecute = nameof(HasSelectedSensor))]
    private async Task DeleteSensorFolder(string folder)
    {
        // A null or empty name, or a folder that no longer exists on disk, returns without a
        // prompt or message.
        if (string.IsNullOrEmpty(folder))
        {
            return;
        }

        string path = Path.Combine(AppConstants.NANOPIX_SENSORS_FOLDER, folder);
            
        if (Directory.Exists(path))
        {
            try
            {
                ContentDialogResult result = await _contentDialogService.ShowSimpleDialogAsync(new SimpleContentDialogCreateOptions()
                {
                    Title = "Delete Sensor Calibration Folder",
                    Content = $"Are you sure you want to delete this sensor calibration folder: {folder}?",
                    PrimaryButtonText = "Yes",
                    CloseButtonText = "No"
                });

                if (result == ContentDialogResult.Primary)
                {
                    _logger.Information($"NanoPixSettingsViewModel => Deleting folder {path}");
                    // The recursive delete removes the whole calibration tree, and the list entry
                    // is removed only after the delete succeeds.
                    Directory.Delete(path, true);
                    SensorFolders.Remove(folder);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "NanoPixSettingsViewModel => Exception while deleting sensor");
                _snackbarService.Show("Error", "Sensor Folder could not be deleted.", ControlAppearance.Danger, null, _snackbarService.DefaultTimeOut);
            }
        }
    }


    [RelayCommand(CanExecute = nameof(HasSelectedSensor))]
    private void RenameSensor(string sensor)
    {
        // The rename happens only when the dialog returns true; Cancel or closing the dialog gives
        // null or false, which leaves everything unchanged.
        if (!string.IsNullOrEmpty(sensor))
        {
            var dialog = new RenameSensorDialog(sensor);
            bool? result = dialog.ShowDialog();
            if (result.GetValueOrDefault())
            {
                _logger.Information($"Renaming sensor: {sensor} to {dialog.SensorName}");

                try
                {
                    RenameSensorFolder(sensor, dialog.SensorName);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "NanoPixSettingsViewModel => Exception while renaming sensor");
                    _snackbarService.Show("Error", "Sensor folder could not be renamed.", ControlAppearance.Danger, null, _snackbarService.DefaultTimeOut);
                }
            }
        }        
    }



    private IEnumerable<string> getSensorFolders()
    {
        // Yields only the last path segment, so the list holds bare folder names that the other
        // methods join again with the sensors folder.
        return Directory.EnumerateDirectories(AppConstants.NANOPIX_SENSORS_FOLDER)
            .Select(path => Path.GetFileName(path));
    }


    /// <summary>
    /// Returns the number of files copied across the whole tree; two files at the top plus three in
    /// a subfolder give 5.
    /// </summary>
    private int CopyFolderRecursive(DirectoryInfo source, DirectoryInfo target)
    {
        int count = 0;

        // Paths are compared ignoring case, so copying a folder onto itself copies nothing and
        // returns 0.
        if (source.FullName.ToLower() == target.FullName.ToLower())
        {
            return 0;
        }

        // Check if the target directory exists, if not, create it.
        if (Directory.Exists(target.FullName) == false)
        {
            Directory.CreateDirectory(target.FullName);
        }


        // Copy each file into the new directory.
        foreach (FileInfo fi in source.GetFiles())
        {
            try
            {
                // Overwrite is off, so a file already at the target throws; it is logged, skipped
                // and not counted, and the copy goes on.
                fi.CopyTo(Path.Combine(target.ToString(), fi.Name), false);
                count++;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"NanoPixSettingsViewModel => Exception copying file {fi.FullName}");
            }

        }

        // Copy each subdirectory using recursion.
        foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
        {
            // The target subfolder is created before the recursion, so empty source subfolders
            // still appear in the copy.
            DirectoryInfo nextTargetSubDir = target.CreateSubdirectory(diSourceSubDir.Name);
            count += CopyFolderRecursive(diSourceSubDir, nextTargetSubDir);
        }

        return count;
    }


    private void RenameSensorFolder(string originalName, string newName) 
    {
        // Names that differ only in case are treated as the same, so a case-only rename does
        // nothing.
        if (originalName.ToLower() == newName.ToLower())
        {
            return;
        }

        string originalFolder = Path.Combine(AppConstants.NANOPIX_SENSORS_FOLDER, originalName);
        string newFolder = Path.Combine(AppConstants.NANOPIX_SENSORS_FOLDER, newName);

        if (Directory.Exists(originalFolder))
        {
            _logger.Information($"Renaming sensor {originalName} to {newName}");
            // If newFolder already exists this throws, and RenameSensor catches it and shows an
            // error snackbar.
            Directory.Move(originalFolder, newFolder);

            int index = SensorFolders.IndexOf(originalName);
            // If the old name is not in the list, the list is rebuilt from disk instead of edited
            // in place.
            if (index == -1) 
            {
                SensorFolders = new ObservableCollection<string>(getSensorFolders());
            }
            else
            {
                SensorFolders[index] = newName;
            }            
        }
    }




}
