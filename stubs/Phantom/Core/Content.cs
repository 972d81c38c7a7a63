// Stand-in for the Phantom engine (not in the repo): written only from its callers.
using System.Collections.Generic;

namespace Phantom.Core
{
    /// <summary>
    /// Phantom's registry of assets that PhantomGame.LoadContent loads up front.
    /// </summary>
    public class Content
    {
        internal readonly List<string> Assets = new List<string>();

        /// <summary>
        /// The group name is not used: the project registers everything in one group.
        /// </summary>
        public void Register(string group, string assetName)
        {
            Assets.Add(assetName);
        }
    }
}
