using System.Collections.Generic;

namespace PhantomGrammar.GrammarCore
{
    /// <summary>
    /// The changes a user made to the input of an input module, stored as rules.
    /// </summary>
    public class InputHistoryItem
    {
        public int TimeStamp;
        public string Name = "";
        public List<Rule> Changes;

        public InputHistoryItem(int timeStamp)
        {
            TimeStamp = timeStamp;
            Changes = new List<Rule>();
        }
    }
}
