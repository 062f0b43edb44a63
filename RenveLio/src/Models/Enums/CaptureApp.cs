/*
 * Names two capture applications: Portal and Offline.
 */
namespace RenveLio.Models.Enums;

public enum CaptureApp
{
    Portal,
    Offline
}
