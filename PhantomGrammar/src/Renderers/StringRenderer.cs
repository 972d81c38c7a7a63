namespace PhantomGrammar.Renderers
{
    using Phantom.Core;
    using Phantom.Graphics;
    using PhantomGrammar.Editors;
    using PhantomGrammar.GrammarCore;
    using Microsoft.Xna.Framework;

    /// <summary>
    /// Renderer for Alphabet Strings
    /// </summary>
    public class StringRenderer : BaseSymbolRenderer
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StringRenderer" /> class.
        /// </summary>
        /// <param name="alphabet">The alphabet.</param>
        /// <param name="view">The view.</param>
        /// <param name="inRule">if set to <c>true</c> [in rule].</param>
        public StringRenderer(Expression alphabet, ExpressionView view, bool inRule)
            : base(alphabet, view, inRule)
        {
        }

        /// <summary>
        /// Renders the string rectangle.
        /// </summary>
        /// <param name="info">The render settings.</param>
        public override void Render(RenderInfo info)
        {
            base.Render(info);

            if (info.Pass == 0)
            {
                info.Canvas.FillColor = this.fill;
                info.Canvas.FillRect(this.Entity.Position, new Vector2(ExpressionView.StringNodeWidth * 0.5f, ExpressionView.StringNodeHeight * 0.5f), 0f);
                if (this.selected)
                {
                    info.Canvas.StrokeColor = this.color;
                    info.Canvas.LineWidth = 3;
                    info.Canvas.StrokeRect(this.Entity.Position, new Vector2(ExpressionView.StringNodeWidth * 0.5f, ExpressionView.StringNodeHeight * 0.5f), 0f);
                }

                string displayText = this.Entity.Symbol.Label;

                if (this.inRule)
                {
                    displayText = this.Entity.Symbol.ReplaceID.ToString() + ":" + displayText;
                }

                Vector2 textSize = this.view.Font.MeasureString(displayText);

                info.Batch.DrawString(this.view.Font, displayText, this.Entity.Position - (textSize * 0.5f), this.color);
            }
        }

        /// <summary>
        /// Determines whether this component can collide with the of the other specified component.
        /// </summary>
        /// <param name="other">The other.</param>
        /// <returns>True if this component can collide with the passed component.</returns>
        public override bool CanCollideWith(Entity other)
        {
            return false;
        }

        /// <summary>
        /// Called when this component is added to another component.
        /// </summary>
        public override void OnAncestryChanged()
        {
            base.OnAncestryChanged();

            if (this.Entity != null)
            {
                this.Entity.InitiateCollision = false;
            }
        }
    }
}
