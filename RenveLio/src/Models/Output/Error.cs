/*
 * Output record for an error message, optionally naming the field it concerns.
 */
namespace RenveLio.Models.Output;

public record Error(string Message, string? Field = null);
