namespace PhantomGrammar.GrammarCore
{
    /// <summary>
    /// The execution state of a module in a generation system.
    /// </summary>
    public enum ModuleState
    {
        Waiting = 0,
        Executing,
        Editing,
        Matching,
        Done,
        /// <summary>
        /// Another name for Done: modules set Done, the generation system tests Finished.
        /// </summary>
        Finished = Done,
        Failed
    }
}
