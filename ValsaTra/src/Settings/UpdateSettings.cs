/*
 * Stores the optional date and version of the last update notification.
 */
namespace ValsaTra.Settings;

public class UpdateSettings
{
    public DateTime? LastNotificationDate { get; set; }
    
    public Version? LastNotificationVersion { get; set; }
}
