/*
 * Output record carrying how many images one acquisition produced.
 */
namespace RenveLio.Models.Output;

public record AcquireImageResult(int ImageCount);
