using Microsoft.Xna.Framework.Graphics;
using Phantom.Core;
using PhantomGrammar.GrammarCore;

namespace PhantomGrammarExample
{
    // The window: one state that hosts the editor views on the system that was run
    public class ExampleGame : PhantomGame
    {
        private GenerationSystem system;
        private Module module;

        public ExampleGame(GenerationSystem system, Module module)
            : base(1280, 720, "PhantomGrammar example")
        {
            this.system = system;
            this.module = module;
            BackgroundColor = GenerationSystem.BackgroundColor;
        }

        protected override void Initialize()
        {
            base.Initialize();

            PushState(new ViewsState(Content.Load<SpriteFont>("font"), system, module));
        }
    }
}
