// Stand-in for the Phantom engine (not in the repo): written only from its callers.
namespace Phantom.Utils
{
    public enum PCNOperator
    {
        Set,
        Plus,
        Minus,
        Multiply,
        Divide
    }
}
