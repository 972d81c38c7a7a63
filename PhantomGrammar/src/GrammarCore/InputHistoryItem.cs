using System.Collections.Generic;

namespace PhantomGrammar.GrammarCore
{
    /// <summary>
    /// The changes a user made to the input of an input module, stored as rules (the time stamp its callers
    /// pass is not read back).
    /// </summary>
    public class InputHistoryItem
    {
        public string Name = "";
        public List<Rule> Changes;

        public InputHistoryItem(int timeStamp)
        {
            Changes = new List<Rule>();
        }
    }
}
