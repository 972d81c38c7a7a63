namespace PhantomGrammar.GrammarCore
{
    /// <summary>
    /// The kind of element a symbol is in its expression.
    /// </summary>
    public enum SymbolType
    {
        Node = 0,
        Edge,
        BidirectionalEdge,
        ContainmentEdge,
        String,
        Tile,
        Point,
        LineSegment,
        Triangle,
        Quad
    }
}
