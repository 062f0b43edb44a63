namespace RenveLio;

/// <summary>
/// Folders of the service's data, all under the tray app's folder in the user's local app data.
/// </summary>
public static class AppConstants
{
    public static readonly string APP_DATA_FOLDER = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "ValsaTra");

    public static readonly string DB_DATA_FOLDER = Path.Combine(APP_DATA_FOLDER, "Data");

    /// <summary>
    /// Pages of the last scan, Scan-0.jpeg, Scan-1.jpeg and so on.
    /// </summary>
    public static readonly string SCAN_BUFFER_FOLDER = Path.Combine(APP_DATA_FOLDER, "ScanBuffer");

    /// <summary>
    /// One subfolder per bridge plug-in, holding the plug-in's DLL named after the folder.
    /// </summary>
    public static readonly string BRIDGE_PLUGINS_DIRECTORY = Path.Combine(APP_DATA_FOLDER, "bridge-plugins");

    /// <summary>
    /// One subfolder per NanoPix sensor, holding its calibration files; it is the SDK's working
    /// folder.
    /// </summary>
    public static readonly string NANOPIX_SENSORS_FOLDER = Path.Combine(APP_DATA_FOLDER, "NanoPixSensors");
}
