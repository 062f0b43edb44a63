/*
 * Root routes for the images, support and bridge endpoints.
 */
namespace RenveLio;

public static class RouteConstants
{
    public const string IMAGES_ROOT = "/images";
    public const string SUPPORT_ROOT = "/support";

    public const string BRIDGE_ROOT = "/bridge";
}
