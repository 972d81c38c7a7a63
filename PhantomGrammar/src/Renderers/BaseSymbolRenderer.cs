/*
 * Gives a symbol entity its look and drag behaviour from the grammar's data. When the renderer is
 * added to a SymbolEntity, SetAppearance resolves color, fill and abbreviation, and it runs again
 * whenever the symbol, its properties or the alphabet change. It reads the entity's own symbol
 * members first, then the matching alphabet symbol, then fixed defaults. Messages keep the hover,
 * selection and drag state that subclasses read, and a begin-drag offset lets DoMouseMove keep the
 * grabbed point under the pointer. Update destroys the entity once its symbol has a negative
 * index.
 */
using System;
using System.Linq;
using Phantom.Core;
using Microsoft.Xna.Framework;
using Phantom.Graphics;
using PhantomGrammar.GrammarCore;

namespace PhantomGrammar.Renderers
{
    public class BaseSymbolRenderer : Component
    {
        protected PhantomGrammar.Editors.ExpressionView view;
        protected bool selected;
        protected bool mouseOver;
        protected Color color;
        protected Color fill;
        protected string Abbreviation;
        /// <summary>
        /// True when the symbol sits in a rule; this lets it be dragged even when its symbol has a
        /// Container.
        /// </summary>
        protected bool inRule;
        /// <summary>
        /// Alphabet expression used to look up default appearance by label; when null, only the
        /// symbol's own members and the hard defaults apply.
        /// </summary>
        protected PhantomGrammar.GrammarCore.Expression alphabet;
        protected bool inverted;
        protected string nodeSymbol;
        protected PhantomGrammar.GrammarCore.Symbol alphabetNode;

        /// <summary>
        /// Offset from the pointer to the entity at drag start, so later drags keep the same grab
        /// point.
        /// </summary>
        protected Vector2 mouseDownLocation;
        protected SymbolEntity Entity;

        public BaseSymbolRenderer(PhantomGrammar.GrammarCore.Expression alphabet, PhantomGrammar.Editors.ExpressionView view, bool inRule)
        {
            this.view = view;
            color = Color.Black;
            fill = Color.White;
            this.inRule = inRule;
            this.alphabet = alphabet;
        }

        public override void OnAdd(Phantom.Core.Component parent)
        {
            base.OnAdd(parent);
            // SetAppearance reads Entity.Symbol, so the parent must already be a SymbolEntity
            // before it runs; any other parent throws here.
            Entity = parent as SymbolEntity;
            if (Entity == null)
            {
                throw new System.Exception("BaseSymbolRenderer needs to be added to a SymbolEntity");
            }
            SetAppearance();
        }

        public override void OnAncestryChanged()
        {
            base.OnAncestryChanged();
        }

        /// <summary>
        /// A label starting with "!" marks an inverted symbol; the prefix is stripped before the
        /// alphabet lookup, so "!A" finds the same alphabet entry as "A".
        /// </summary>
        protected virtual void SetAppearance()
        {
            nodeSymbol = Entity.Symbol.Label;

            inverted = nodeSymbol.StartsWith("!");
            if (inverted)
            {
                nodeSymbol = nodeSymbol.Substring(1);
            }

            alphabetNode = null;
            if (alphabet != null)
            {
                alphabetNode = alphabet.FindFirstSymbol(nodeSymbol);
            }

            // Each value comes from the entity's own members first, then the alphabet symbol, then
            // the default given here.
            color = GetMemberValue<Color>("color", alphabetNode, Color.Black);
            fill = GetMemberValue<Color>("fill", alphabetNode, Color.White);
            Abbreviation = GetMemberValue<string>("abbreviation", alphabetNode, null);

            // Inversion swaps stroke and fill and prefixes the shown text: label "!A" with no
            // abbreviation shows "!A", and with abbreviation "x" it shows "!x".
            if (inverted)
            {
                Color tempColor = color;
                color = fill;
                fill = tempColor;
                Abbreviation = Abbreviation == null ? "!" + nodeSymbol : "!" + Abbreviation;
            }
        }

        /// <summary>
        /// Returns the first member of the entity's own symbol with this ID whose value is a T,
        /// else the given symbol's value, else defaultValue. The symbol parameter is only the
        /// fallback, so the entity's own members always win.
        /// </summary>
        protected T GetMemberValue<T>(string id, Symbol symbol, T defaultValue)
        {
            for (int i = 0; i < Entity.Symbol.Members.Count; i++)
            {
                // The is-test needs the exact boxed type, so a member holding a boxed int does not
                // match T = float; that member is skipped and the lookup falls through.
                if (Entity.Symbol.Members[i].Value is T && Entity.Symbol.Members[i].ID == id)
                {
                    return (T)Entity.Symbol.Members[i].Value;
                }
            }
            if (symbol != null)
            {
                return symbol.GetMemberValue<T>(id, defaultValue);
            }
            return defaultValue;
        }

        public override void HandleMessage(Message message)
        {
            switch (message.Type)
            {
                case MessageType.SYMBOL_CHANGED:
                    // Replaces the entity's symbol and recomputes appearance from the new label
                    // and members.
                    Entity.Symbol = message.Data as PhantomGrammar.GrammarCore.Symbol;
                    SetAppearance();
                    message.Handle();
                    break;

                case MessageType.SYMBOL_MOUSE_OVER:
                    mouseOver = true;
                    message.Handle();
                    break;

                case MessageType.SYMBOL_MOUSE_OUT:
                    mouseOver = false;
                    message.Handle();
                    break;

                case MessageType.SYMBOL_BEGINDRAG:
                    // Example: with the entity at (100,100) and the pointer at (90,95), the offset
                    // is (10,5); a later drag to (120,130) places the entity at (130,135) in
                    // DoMouseMove.
                    mouseDownLocation = Entity.Position - ((Vector2)message.Data);
                    message.Handle();
                    break;

                case MessageType.SYMBOL_DRAG:
                    DoMouseMove((Vector2)message.Data);
                    message.Handle();
                    break;

                case MessageType.ACTOR_BEING_DRAGGED:
                    selected = true;
                    message.Handle();
                    break;

                case MessageType.ACTOR_FINISHED_DRAG:
                    selected = false;
                    message.Handle();
                    break;

                case MessageType.PROPERTIES_CHANGED:
                    SetAppearance();
                    message.Handle();
                    break;

                case MessageType.SET_ALPHABET:
                    alphabet = (PhantomGrammar.GrammarCore.Expression)message.Data;
                    SetAppearance();
                    message.Handle();
                    break;
            }
            base.HandleMessage(message);
        }

        protected virtual void DoMouseMove(Vector2 mouse)
        {
            // Moves only while selected through ACTOR_BEING_DRAGGED, and never in TileMap or
            // Voronoi expressions; a contained symbol moves only inside a rule.
            if (selected && Entity.Symbol.ParentExpression.Type != ExpressionType.TileMap && Entity.Symbol.ParentExpression.Type != ExpressionType.Voronoi)
            {
                if (Entity.Symbol.Container == null || inRule)
                {
                    Entity.Position = mouse + mouseDownLocation;
                }
            }
        }

        public override void Update(float elapsed)
        {
            if (Entity.Symbol.Index < 0)
            {
                Entity.Destroyed = true; // this symbol hasn't been added to an Expression yet, so get rid of it.
            }
            base.Update(elapsed);
        }
    }
}
