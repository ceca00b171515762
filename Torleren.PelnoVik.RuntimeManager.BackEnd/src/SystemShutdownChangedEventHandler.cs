/*
 * Delegate type for callbacks that receive the new system shutdown flag value.
 */
namespace Torleren.PelnoVik.RuntimeManager
{
    public delegate void SystemShutdownChangedEventHandler(bool systemShutdownFlag);
}
