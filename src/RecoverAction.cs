/*
 * Defines four actions, numbered 0 to 3, from none to running a command.
 */
namespace MelvoLix
{
    public enum RecoverAction
    {
        None = 0,
        Restart = 1,
        Reboot = 2,
        RunCommand = 3
    }
}
