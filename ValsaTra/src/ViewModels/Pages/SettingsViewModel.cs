/*
 * Groups four settings view models, supplied by the constructor, into one object. Each is exposed
 * as a read-only property, so a single settings page can bind to all of them.
 */
namespace ValsaTra.ViewModels.Pages;

public class SettingsViewModel
{
    /// <summary>
    /// Keeps the exact instances the caller passes in, without null checks.
    /// </summary>
    public SettingsViewModel(
        GeneralSettingsViewModel generalSettingsViewModel,
        TwainSettingsViewModel twainSettingsViewModel,
        SchickSettingsViewModel schickSettingsViewModel,
        NanoPixSettingsViewModel nanoPixSettingsViewModel
    )
    {
        GeneralSettingsViewModel = generalSettingsViewModel;
        TwainSettingsViewModel = twainSettingsViewModel;
        SchickSettingsViewModel = schickSettingsViewModel;
        NanoPixSettingsViewModel = nanoPixSettingsViewModel;
    }

    public GeneralSettingsViewModel GeneralSettingsViewModel { get; }
    public TwainSettingsViewModel TwainSettingsViewModel { get; }
    public SchickSettingsViewModel SchickSettingsViewModel { get; }
    public NanoPixSettingsViewModel NanoPixSettingsViewModel { get; }
}
