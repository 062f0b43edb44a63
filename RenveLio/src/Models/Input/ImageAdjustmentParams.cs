/*
 * Requested image adjustments with validated ranges; HasValues returns false only when every field
 * is still at its neutral default.
 */
using RenveLio.Models.Validation;
using System.ComponentModel.DataAnnotations;

namespace RenveLio.Models.Input;

public class ImageAdjustmentParams
{
    public uint? Width { get; set; }

    public uint? Height { get; set; }

    public bool? FlipHorizontal { get; set; }

    public bool? FlipVertical { get; set; }

    public bool? Grayscale { get; set; }

    [ValidAngle]
    public int Rotate { get; set; }

    [Range(0.0, float.MaxValue)]
    public float Gamma { get; set; } = 1;

    [Range(0, 100)]
    public uint Sharpen { get; set; } = 0;

    [Range(0, 100)]
    public uint Denoise { get; set; } = 0;

    [Range(1, 100)]
    public uint Scale { get; set; } = 100;

    /// <summary>
    /// The neutral values are null for the nullable fields, 0 for Rotate, Sharpen and Denoise, 1
    /// for Gamma and 100 for Scale. For example, setting only Scale to 50 returns true. Setting
    /// FlipHorizontal to false also returns true, because only null counts as unset.
    /// </summary>
    public bool HasValues()
    {
        if (Width is not null)
            return true;
        if (Height is not null)
            return true;
        if (FlipHorizontal is not null)
            return true;
        if (FlipVertical is not null)
            return true;
        if (Grayscale is not null)
            return true;
        if (Rotate != 0)
            return true;
        if (Gamma != 1)
            return true;
        if (Sharpen != 0)
            return true;
        if (Denoise != 0)
            return true;
        if (Scale != 100)
            return true;

        return false;
    }
}
