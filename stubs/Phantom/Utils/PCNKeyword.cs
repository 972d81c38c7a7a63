// Stand-in for the Phantom engine (not in the repo): written only from its callers.
namespace Phantom.Utils
{
    /// <summary>
    /// A keyword read from component notation (mapWidth, mapHeight, symbolCount), resolved by whoever reads it.
    /// </summary>
    public class PCNKeyword
    {
        public string Value;

        public PCNKeyword(string value)
        {
            Value = value;
        }
    }
}
