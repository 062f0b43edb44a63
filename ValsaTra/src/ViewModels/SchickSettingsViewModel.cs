/*
 * Edits the Schick imaging settings. The constructor copies the stored settings into observable
 * fields for binding, and the Save command builds a new settings object from those fields, stores
 * it and shows the outcome in snackbars. After a successful save it refreshes devices, then asks
 * for a restart only when the base URL differs from the stored one.
 */
using ValsaTra.Services;
using RenveLio.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DSIO.Api.Sdk.Client.V1;
using Wpf.Ui;

namespace ValsaTra.ViewModels;

public partial class SchickSettingsViewModel : ObservableObject
{
    private readonly ISettingsService _settingsService;
    private readonly ISnackbarService _snackbarService;
    private readonly IRestartService _restartService;
    private readonly IDeviceService _deviceService;

    [ObservableProperty] private bool _enabled;
    [ObservableProperty] private string _baseUrl;

    [ObservableProperty] private bool _selectFilterEnabled = true;
    [ObservableProperty] private SelectFilterParameters.EnhancementModes _selectEnhancementMode;

    [ObservableProperty] private bool _supremeFilterEnabled = true;
    [ObservableProperty] private SupremeFilterParameters.TaskNames _supremeTask;
    [ObservableProperty] private float _supremeSharpness;

    [ObservableProperty] private bool _aeFilterEnabled = true;
    [ObservableProperty] private AEFilterParameters.TaskNames _aeTask;
    [ObservableProperty] private float _aeSharpness;

    public SchickSettingsViewModel(
        ISettingsService settingsService,
        ISnackbarService snackbarService,
        IRestartService restartService,
        IDeviceService deviceService)
    {
        _settingsService = settingsService;
        this._snackbarService = snackbarService;
        this._restartService = restartService;
        this._deviceService = deviceService;

        // Sets every bound field from the stored values, so the true defaults on the filter flags
        // above are replaced at once.
        var schickSettings = _settingsService.GetSchickSettings();
        Enabled = schickSettings.Enabled;
        BaseUrl = schickSettings.BaseUrl;

        SelectFilterEnabled = schickSettings.SelectFilterEnabled;
        SelectEnhancementMode = schickSettings.SelectFilterSettings.EnhancementMode;

        SupremeFilterEnabled = schickSettings.SupremeFilterEnabled;
        SupremeTask = schickSettings.SupremeFilterSettings.Task;
        SupremeSharpness = schickSettings.SupremeFilterSettings.Sharpness;

        AeFilterEnabled = schickSettings.AEFilterEnabled;
        AeTask = schickSettings.AEFilterSettings.Task;
        AeSharpness = schickSettings.AEFilterSettings.Sharpness;
    }

    [RelayCommand]
    private async Task Save()
    {
        var currentSettings = _settingsService.GetSchickSettings();
        // Compared before saving, because once the new settings are stored the stored base URL
        // would equal BaseUrl and a change could no longer be detected; an edited URL gives true,
        // an untouched one false.
        var requiresReboot = currentSettings.BaseUrl != BaseUrl;

        // Built fresh from the fields rather than by changing the stored object. The nested braces
        // set members on the sub-objects SchickSettings already holds, so its constructor must
        // create them.
        var schickSettings = new RenveLio.ValueObjects.SchickSettings
        {
            Enabled = Enabled,
            BaseUrl = BaseUrl,
            SelectFilterEnabled = SelectFilterEnabled,
            SelectFilterSettings =
            {
                EnhancementMode = SelectEnhancementMode
            },
            AEFilterEnabled = AeFilterEnabled,
            AEFilterSettings =
            {
                Task = AeTask,
                Sharpness = AeSharpness
            },
            SupremeFilterEnabled = SupremeFilterEnabled,
            SupremeFilterSettings =
            {
                Task = SupremeTask,
                Sharpness = SupremeSharpness
            }
        };

        var result = await _settingsService.Save(schickSettings);

        // Each error gets its own snackbar; nothing is refreshed, no restart is offered, and the
        // edited fields stay as they are so the user can correct them.
        if (result.IsFailed)
            result.Errors.ForEach(e =>
            {
                _snackbarService.Show("Error", e.Message, Wpf.Ui.Controls.ControlAppearance.Danger, null,
                    _snackbarService.DefaultTimeOut);
            });
        else
        {
            // Awaited before the success message, so the snackbar appears only after devices have
            // been reloaded with the new settings.
            await _deviceService.RefreshDevicesAsync();
            _snackbarService.Show("Success", "Settings saved successfully.",
                Wpf.Ui.Controls.ControlAppearance.Success, null, _snackbarService.DefaultTimeOut);

            // Shown after the success snackbar and only for a base URL change; filter changes
            // never prompt.
            if (requiresReboot) _restartService.PromptForRestart();
        }
    }
}
