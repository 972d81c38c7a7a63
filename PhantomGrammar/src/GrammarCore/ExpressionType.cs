namespace PhantomGrammar.GrammarCore
{
    /// <summary>
    /// The kind of structure an expression describes. None (0) is an expression whose type is not known yet.
    /// </summary>
    public enum ExpressionType
    {
        None = 0,
        String,
        Graph,
        TileMap,
        Shape,
        Voronoi
    }
}
