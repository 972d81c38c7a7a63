// Stand-in for the Phantom engine (not in the repo): written only from its callers.
namespace Phantom.Core
{
    /// <summary>
    /// A message passed down the component tree: an id and a payload. Equal ids below mean the same
    /// request under the sender's and the receiver's name.
    /// </summary>
    public class Message
    {
        public const int MouseDown = 1005;
        public const int Deselect = 1006;
        public const int DragTo = 1012;
        public const int SymbolEntityMouseContains = 1025;
        public const int ExpressionViewUpdateSymbolPosition = 1030;
        public const int GrammarAlphabet = 2001;
        public const int GrammarViewSetBounds = 2002;
        public const int ExpressionViewSetSymbol = 2003;
        public const int ExpressionViewGetGrammarStart = 2004;
        public const int ExpressionViewGetGrammarEnd = 2005;
        public const int SymbolEntityUpdateMover = 2006;
        public const int ExpressionViewUpdateGrammarPosition = 2006;
        public const int SetSymbolEntityPosition = 2007;
        public const int ExpressionViewClearMagnets = 2008;
        public const int ExpressionViewApplyMagnets = 2009;
        public const int ExpressionViewMoveNodes = 2010;
        public const int ExpressionViewBeginMovingNodes = 2011;
        public const int ExpressionViewEndMovingNodes = 2012;

        public static class MessageType
        {
            public const int DragMoveHandled = 1012;
            public const int SetSubSelection = 1018;
            public const int SetSize = 1030;
            public const int SetBounds = 2002;
            public const int ApplyVertices = 2006;
            public const int PositionChanged = 2007;
            public const int SetScale = 2013;
            public const int Timestep = 2014;
        }

        public int Type;

        public object Data;

        /// <summary>
        /// Set by Consume: the message goes no further down the tree.
        /// </summary>
        internal bool Consumed { get; private set; }

        public Message(int type, object data)
        {
            this.Type = type;
            this.Data = data;
        }

        /// <summary>
        /// Nothing in the project asks afterwards whether a message was handled, so nothing is kept.
        /// </summary>
        public void Handle()
        {
        }

        public void Consume()
        {
            Consumed = true;
        }

        /// <summary>
        /// True if this message has the given id and its payload is a T, which is copied into data.
        /// </summary>
        public bool Is<T>(int type, ref T data)
        {
            if (Type != type || !(Data is T))
                return false;
            data = (T)Data;
            return true;
        }
    }
}
