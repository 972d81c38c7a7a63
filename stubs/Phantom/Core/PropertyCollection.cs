// Stand-in for the Phantom engine (not in the repo): written only from its callers.
using System.Collections.Generic;

namespace Phantom.Core
{
    /// <summary>
    /// Named values kept on a component.
    /// </summary>
    public class PropertyCollection
    {
        public Dictionary<string, float> Floats = new Dictionary<string, float>();

        public float GetFloat(string name, float defaultValue)
        {
            float value;
            return Floats.TryGetValue(name, out value) ? value : defaultValue;
        }

        public void SetFloat(string name, float value)
        {
            Floats[name] = value;
        }
    }
}
