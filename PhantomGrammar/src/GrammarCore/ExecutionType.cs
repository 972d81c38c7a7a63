namespace PhantomGrammar.GrammarCore
{
    /// <summary>
    /// How a grammar rewrites an expression: one rule at a time, all symbols in parallel, or cell by cell.
    /// </summary>
    public enum ExecutionType
    {
        Normal = 0,
        LSystem,
        Cellular
    }
}
