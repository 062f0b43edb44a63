namespace RenveLio.Models.Output;

/// <summary>
/// Reply of a hub method: a success with or without data, or the errors.
/// </summary>
public interface IHubResponse;
