using System.Collections.Generic;

namespace PhantomGrammar.GrammarCore
{
    /// <summary>
    /// One execution of a module: when it ran, what it got, what it made and which modules it activated.
    /// </summary>
    public class ExecutionHistoryItem
    {
        public int TimeStamp;
        public List<Module> ActivatedModules;
        public Expression Input;
        public Expression Output;

        public ExecutionHistoryItem(int timeStamp)
        {
            TimeStamp = timeStamp;
            ActivatedModules = new List<Module>();
        }
    }
}
