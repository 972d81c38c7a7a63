namespace PhantomGrammar.GrammarCore
{
    /// <summary>
    /// How the outputs of several input modules are combined into the input of a module.
    /// </summary>
    public enum MatchType
    {
        None = 0,
        UseAsRecipe,
        Append,
        Combine,
        CopyNewMembers,
        FoldGraphOverGraph,
        StackTiles
    }
}
