/*
 * Game state for the editor that adds nothing to GameState yet: its constructor and per-frame
 * Update override are both empty.
 */
using Phantom.Core;
using PhantomGrammar.Renderers;
using Phantom.Graphics;
using PhantomGrammar.GrammarCore;
using Microsoft.Xna.Framework;
using Phantom.Utils;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace PhantomGrammar.Editors
{
	public class EditorState : GameState
	{
        public EditorState()
        {
        }

        /// <summary>
        /// Overriding with an empty body means this state runs no per-frame logic of its own.
        /// </summary>
        public override void Update(float elapsed)
        {
        }
    }
}
