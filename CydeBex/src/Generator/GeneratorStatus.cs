/*
 * Enumerates generator run statuses; Ready is zero, so an unset GeneratorStatus reads Ready.
 */
namespace CydeBex.Generator
{
    public enum GeneratorStatus
    {
        Ready,
        Generating,
        Done,
        Aborted
    }
}
