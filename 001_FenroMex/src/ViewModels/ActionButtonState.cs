/*
 * Byte-sized action button states, with Nothing as the zero default.
 */
namespace FenroMex.ViewModels
{
    public enum ActionButtonState : byte
    {
        Nothing = 0,
        Pause = 1,
        Resume = 2,
        StartEngine = 3,
    }
}
