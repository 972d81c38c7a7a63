namespace PhantomGrammar.GrammarCore
{
    /// <summary>
    /// What a generation module does when it executes.
    /// </summary>
    public enum ModuleType
    {
        None = 0,
        Grammar,
        Recipe,
        Input,
        RestrictedInput,
        OpenFile,
        SaveFile
    }
}
