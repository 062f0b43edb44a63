/*
 * Edits TWAIN settings. The constructor keeps the stored settings object and copies its values
 * into nullable observable fields; Save writes each non-null field back into that same object,
 * stores it and shows the result. Every successful save asks for a restart.
 */
using ValsaTra.Services;
using RenveLio.Services;
using RenveLio.ValueObjects;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui;

namespace ValsaTra.ViewModels;

public partial class TwainSettingsViewModel : ObservableObject
{
    private readonly ISettingsService _settingsService;
    private readonly ISnackbarService _snackbarService;
    private readonly IRestartService _restartService;

    [ObservableProperty]
    public bool? _supportLegacyDevices;

    [ObservableProperty]
    public bool? _inProcess;

    [ObservableProperty]
    public bool? _enableWindowFocus;

    [ObservableProperty]
    public int? _splashScreenDelayMs;

    /// <summary>
    /// Loaded once in the constructor and changed in place by every Save.
    /// </summary>
    private readonly TwainSettings _twainSettings;

    public TwainSettingsViewModel(ISettingsService settingsService, ISnackbarService snackbarService, 
        IRestartService restartService)
    {
        this._settingsService = settingsService;
        this._snackbarService = snackbarService;
        this._restartService = restartService;

        _twainSettings = _settingsService.GetTwainSettings();
        SupportLegacyDevices = _twainSettings.UseLegacyDsm;
        InProcess = _twainSettings.InProcess;
        EnableWindowFocus = _twainSettings.EnableWindowFocus;
        SplashScreenDelayMs = _twainSettings.SplashScreenDelayMs;
    }

    [RelayCommand]
    private async Task Save()
    {
        // A null field leaves the matching setting as it was; a blank delay, say, keeps the
        // previous SplashScreenDelayMs.
        if (SupportLegacyDevices != null) _twainSettings.UseLegacyDsm = SupportLegacyDevices.Value;
        if (InProcess != null) _twainSettings.InProcess = InProcess.Value;
        if (EnableWindowFocus != null) _twainSettings.EnableWindowFocus = EnableWindowFocus.Value;
        if (SplashScreenDelayMs != null) _twainSettings.SplashScreenDelayMs = SplashScreenDelayMs.Value;

        var result = await _settingsService.Save(_twainSettings);

        // On failure each error is shown and no restart is offered, though _twainSettings already
        // holds the new values in memory.
        if (result.IsFailed)
            result.Errors.ForEach(e =>
            {
                _snackbarService.Show("Error", e.Message, Wpf.Ui.Controls.ControlAppearance.Danger, null,
                    _snackbarService.DefaultTimeOut);
            });
        else
        {
            _snackbarService.Show("Success", "Settings saved successfully.",
                Wpf.Ui.Controls.ControlAppearance.Success, null, _snackbarService.DefaultTimeOut);
            
            // Asked after every successful save, with no check for which field changed.
            _restartService.PromptForRestart();
        }
    }
}
