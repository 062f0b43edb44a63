/*
 * Wraps a single optional string used as image filter data.
 */
namespace RenveLio.Models.Input;

public class ImageFilter
{
    public string? Data { get; set; }
}
