/*
 * Contract for asking the user whether to restart the application now.
 */
namespace ValsaTra.Services;

public interface IRestartService
{
    void PromptForRestart();
}
