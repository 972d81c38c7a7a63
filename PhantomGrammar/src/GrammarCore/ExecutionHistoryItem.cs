using System.Collections.Generic;

namespace PhantomGrammar.GrammarCore
{
    /// <summary>
    /// One execution of a module: what it got, what it made and which modules it activated (the time stamp
    /// its callers pass is not read back).
    /// </summary>
    public class ExecutionHistoryItem
    {
        public List<Module> ActivatedModules;
        public Expression Input;
        public Expression Output;

        public ExecutionHistoryItem(int timeStamp)
        {
            ActivatedModules = new List<Module>();
        }
    }
}
