/*
 * Declares one parameterless Init method for setting up a window.
 */
namespace Welbetor.Utils;

public interface IWindowInitiator
{
    void Init();
}
