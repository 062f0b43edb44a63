using RenveLio.TypeConverters;
using DSIO.Api.Sdk.Client.V1;

namespace RenveLio.ValueObjects;

/// <summary>
/// Settings for the Schick integration; each filter applies only while its matching Enabled flag is
/// true, and the parameter objects hold that filter's defaults.
/// </summary>
public class SchickSettings
{
    public bool Enabled { get; set; }
    public string BaseUrl { get; set; } = "https://localhost:43809";

    public bool AEFilterEnabled { get; set; } = true;
    
    public AEFilterParameters AEFilterSettings { get; set; } = new()
    {
        Task = AEFilterParameters.TaskNames.Standard,
        Sharpness = 70,
    };

    public bool SelectFilterEnabled { get; set; } = true;
    
    public SelectFilterParameters SelectFilterSettings { get; set; }  = new()
    {
        EnhancementMode = SelectFilterParameters.EnhancementModes.NaturalGray,
    };
    
    public bool SupremeFilterEnabled { get; set; } = true;
    
    public SupremeFilterParameters SupremeFilterSettings { get; set; }  = new()
    {
        Task = SupremeFilterParameters.TaskNames.Standard,
        Sharpness = 70,
    };
}

/// <summary>
/// Settings for the TWAIN integration; SplashScreenDelayMs is in milliseconds, so the default of
/// 2000 is two seconds.
/// </summary>
public class TwainSettings
{
    public bool UseLegacyDsm { get; set; }
    public bool EnableWindowFocus { get; set; } = true;
    public bool InProcess { get; set; } = false;
    public int SplashScreenDelayMs { get; set; } = 2000;
}

/// <summary>
/// Settings of the service itself; images older than ImageRetentionDays are deleted by the daily
/// cleanup.
/// </summary>
public class GeneralSettings
{
    public int ImageRetentionDays { get; set; } = 30;
}

/// <summary>
/// Settings for the NanoPix integration; OptimizeContrast doubles the gamma asked for when a
/// NanoPix image is adjusted.
/// </summary>
public class NanoPixSettings
{
    public bool Enabled { get; set; }
    public bool OptimizeContrast { get; set; }
}
