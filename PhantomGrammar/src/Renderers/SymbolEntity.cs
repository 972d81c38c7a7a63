/*
 * Wraps a grammar symbol in a passive entity and points the symbol back at it, so renderers can
 * reach the symbol through Entity.Symbol and the symbol can reach its entity.
 */
using Microsoft.Xna.Framework;
using Phantom;
using Phantom.Core;
using Phantom.Graphics;
using Phantom.Utils;
using PhantomGrammar.GrammarCore;

namespace PhantomGrammar.Renderers
{
    public class SymbolEntity : Entity
    {
        public Symbol Symbol;

        public SymbolEntity(Symbol symbol, Vector2 position)
            : base(position)
        {
            Symbol = symbol;
            if (Symbol != null)
            {
                Symbol.Entity = this;
            }
            UpdateBehaviour = UpdateBehaviours.Passive; 
        }        
    }
}
