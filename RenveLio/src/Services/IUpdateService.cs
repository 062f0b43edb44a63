/*
 * Reports the kind of update available and runs the application update.
 */
using RenveLio.Models.Enums;

namespace RenveLio.Services;

public interface IUpdateService
{
    UpdateType UpdateType { get; }
    Task UpdateApplication();
}
