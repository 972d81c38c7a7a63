// Stand-in for the Phantom engine (not in the repo): written only from the calls made by the project.
using System.Collections.Generic;

namespace Phantom.Core
{
    /// <summary>
    /// Phantom's registry of assets, by group, that PhantomGame.LoadContent loads up front.
    /// </summary>
    public class Content
    {
        private Dictionary<string, List<string>> groups = new Dictionary<string, List<string>>();

        public void Register(string group, string assetName)
        {
            List<string> assets;
            if (!groups.TryGetValue(group, out assets))
                groups[group] = assets = new List<string>();
            if (!assets.Contains(assetName))
                assets.Add(assetName);
        }

        internal IEnumerable<string> Assets
        {
            get
            {
                foreach (List<string> assets in groups.Values)
                {
                    foreach (string asset in assets)
                        yield return asset;
                }
            }
        }
    }
}
