/*
 * Builds SVG markup as plain strings so that grammar expressions drawn by an ExpressionView can be
 * exported. Small helpers format numbers with two decimals in the invariant culture and colors as
 * #RRGGBB, and the text, arrow and bar builders are composed from them. GrammarToSVG lays out each
 * rule as one row: the left side, an arrow with the rule name, then the right-hand alternatives in
 * 500-unit columns separated by bars. EntitiesToSVG collects the markup that each ISVGRenderable
 * component emits. GrammarToSVG changes the view it is given (Grammar, InRule, Expression, bounds)
 * and at the end restores only InRule.
 */
using System;
using System.Globalization;
using System.Security;
using Microsoft.Xna.Framework;
using PhantomGrammar.Editors;

namespace PhantomGrammar.Utils
{
    public static class SVGUtils
    {
        /// <summary>
        /// Formats a position as circle centre attributes, e.g. (3.456, 2) gives cx="3.46"
        /// cy="2.00"; the invariant culture keeps a dot as the decimal separator whatever the
        /// machine locale.
        /// </summary>
        public static string CirclePositionToSVG(Vector2 pos)
        {
            return "cx=\"" + pos.X.ToString("0.00", CultureInfo.InvariantCulture) + "\" cy=\"" + pos.Y.ToString("0.00", CultureInfo.InvariantCulture) + "\"";
        }

        public static string PositionToSVG(Vector2 pos)
        {
            return "x=\"" + pos.X.ToString("0.00", CultureInfo.InvariantCulture) + "\" y=\"" + pos.Y.ToString("0.00", CultureInfo.InvariantCulture) + "\"";
        }

        /// <summary>
        /// Gives a bare "x y" pair with no attribute names, for use inside path d data.
        /// </summary>
        public static string PositionToSVGPath(Vector2 pos)
        {
            return pos.X.ToString("0.00", CultureInfo.InvariantCulture) + " " + pos.Y.ToString("0.00", CultureInfo.InvariantCulture);
        }

        public static string SizeToSVG(Vector2 size)
        {
            return "width=\"" + size.X.ToString("0.00", CultureInfo.InvariantCulture) + "\" height=\"" + size.Y.ToString("0.00", CultureInfo.InvariantCulture) + "\"";
        }

        public static string PixelsToSVG(float pixels, string attribute)
        {
            return attribute + "=\"" + pixels.ToString("0.00", CultureInfo.InvariantCulture) + "\"";
        }

        /// <summary>
        /// Alpha is dropped; e.g. R=255, G=0, B=16 with attribute "fill" gives fill="#FF0010".
        /// </summary>
        public static string ColorToSVG(Color color, string attribute)
        {
            string hex = "#" + color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2");
            return attribute + "=\"" + hex + "\"";
        }

        /// <summary>
        /// Passes width 0, so no outline layer is written and the White outline color is never
        /// used.
        /// </summary>
        public static string TextToSVG(string text, Vector2 position, float size, string align, Color color)
        {
            return TextToSVG(text, position, size, align, color, Color.White, 0);
        }

        /// <summary>
        /// When width &gt; 0, a stroked copy in the outline color is written first and the
        /// fill-only copy after it, both inside one group, so the outline is drawn behind the fill.
        /// Any align other than "center" or "right" gives anchor "start", but align is still
        /// written unchanged into text-align.
        /// </summary>
        public static string TextToSVG(string text, Vector2 position, float size, string align, Color color, Color outline, float width)
        {
            // Moves the point down by a fifth of the font size and left by a tenth, e.g. size 20
            // turns (100, 100) into (98, 104).
            position.Y += size / 5;
            position.X -= size / 10;

            string anchor = "start";
            if (align == "center")
            {
                anchor = "middle";
            }
            if (align == "right")
            {
                anchor = "end";
            }

            string xml = "";

            if (width > 0)
            {
                xml += "<g>";
                xml += "<text ";
                xml += PositionToSVG(position);

                string outline_color_attribute_value
                    = "#" + outline.R.ToString("X2") + outline.G.ToString("X2") + outline.B.ToString("X2");
                xml += " style=\"font-size:" + size.ToString("0.0", CultureInfo.InvariantCulture) + ";font-style:normal;font-weight:normal;"
                       + "text-align:" + align + ";text-anchor:" + anchor + ";"
                       + "fill:" + outline_color_attribute_value + ";fill-opacity:1;"
                       + "stroke:" + outline_color_attribute_value + ";"
                       + "stroke-width:" + width.ToString(CultureInfo.InvariantCulture) + "px;"
                       + "stroke-linecap:butt;stroke-linejoin:miter;stroke-opacity:1;"
                       + "font-family:Bitstream Vera Sans\"";
                // The text is escaped so that characters such as < and & cannot break the
                // surrounding XML.
                xml += ">" + SecurityElement.Escape(text) + "</text>";
            }

            xml += "<text ";
            xml += PositionToSVG(position);

            string color_attribute_value
                = "#" + color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2");
            xml += " style=\"font-size:" + size.ToString("0.0", CultureInfo.InvariantCulture) + ";font-style:normal;font-weight:normal;"
                + "text-align:" + align + ";text-anchor:" + anchor + ";"
                + "fill:" + color_attribute_value + ";fill-opacity:1;stroke:none;"
                + "stroke-width:0;"
                + "stroke-linecap:butt;stroke-linejoin:miter;stroke-opacity:1;"
                + "font-family:Bitstream Vera Sans\"";
            
            xml += ">" + SecurityElement.Escape(text) + "</text>";

            if (width > 0)
            {
                xml += "</g>";
            }

            return xml;
        }

        /// <summary>
        /// Closed four-point arrowhead around position: back top, tip, back bottom, then a notch.
        /// With size 40 at (500, 150) the points are (480, 130), (520, 150), (480, 170), (496,
        /// 150).
        /// </summary>
        public static string TransformSign(Vector2 position, float size, Color color)
        {
            string xml = "<path d=\"";
            xml += "M " + PositionToSVGPath(position + new Vector2(size * -0.5f, size * -0.5f));
            xml += " L " + PositionToSVGPath(position + new Vector2(size * 0.5f, size * 0.0f));
            xml += " L " + PositionToSVGPath(position + new Vector2(size * -0.5f, size * 0.5f));
            xml += " L " + PositionToSVGPath(position + new Vector2(size * -0.1f, size * 0.0f));
            xml += " z";
            xml += "\" " + ColorToSVG(color, "fill") + " stroke=\"none\" stroke-width=\"0\" />";
            return xml;
        }

        /// <summary>
        /// Vertical bar 0.2·size wide and size tall, centred on position; size 40 gives an 8 by 40
        /// rectangle.
        /// </summary>
        public static string OrSign(Vector2 position, float size, Color color)
        {
            string xml = "<path d=\"";
            xml += "M " + PositionToSVGPath(position + new Vector2(size * -0.1f, size * -0.5f));
            xml += " L " + PositionToSVGPath(position + new Vector2(size * 0.1f, size * -0.5f));
            xml += " L " + PositionToSVGPath(position + new Vector2(size * 0.1f, size * 0.5f));
            xml += " L " + PositionToSVGPath(position + new Vector2(size * -0.1f, size * 0.5f));
            xml += " z";
            xml += "\" " + ColorToSVG(color, "fill") + " stroke=\"none\" stroke-width=\"0\" />";
            return xml;
        }

        public static string GrammarToSVG(GrammarCore.Grammar grammar, ExpressionView view)
        {
            string xml = "";
            Vector2 size = new Vector2(0.0f, 0.0f);
            Vector2 offset = new Vector2(0.0f, 0.0f);
            view.Grammar = grammar;
            view.InRule = true;
            foreach (GrammarCore.Rule rule in grammar.Rules)
            {
                // Bounds are reset before each rule. Later, both size.Y and offset.Y add
                // view.Bounds.Height as read after all of that rule's expressions have been
                // rendered.
                view.SetBounds(new Rectangle(0, 0, 500, 300));

                offset.X = 0;
                view.Expression = rule.Left;
                // The left expression is given the size stored on the rule before it is rendered.
                view.Expression.Width = rule.Width;
                view.Expression.Height = rule.Height;
                xml += EntitiesToSVG(offset, view);
                xml += TransformSign(offset + new Vector2(500.0f, 150.0f), 40.0f, Color.Black);
                xml += TextToSVG(rule.Name, offset + new Vector2(500.0f, 100.0f), 20.0f, "center", Color.Black);
                int index = 0;
                foreach (GrammarCore.RightHand right in rule.Right)
                {
                    // Each alternative moves right by 500, so the first shares the arrow's column.
                    // For two alternatives: left side at 0, arrow and name at 500, alternatives at
                    // 500 and 1000, bar at 1000, row width 1500.
                    offset.X += 500.0f;
                    view.Expression = right.Expression;
                    xml += EntitiesToSVG(offset, view);
                    // A bar goes only before the second and later alternatives, at the left edge
                    // of their column.
                    if (index > 0)
                    {
                        xml += OrSign(offset + new Vector2(0.0f, 150.0f), 40.0f, Color.Black);
                    }
                    index++;
                }
                // The canvas width is the widest row.
                size.X = Math.Max(size.X, offset.X + 500.0f);
                size.Y += view.Bounds.Height;
                offset.Y += view.Bounds.Height;
            }

            string snippet = "<?xml version=\"1.0\" standalone=\"no\"?>\n";
            snippet += "<!DOCTYPE svg PUBLIC \"-//W3C//DTD SVG 1.1//EN\" \"http://www.w3.org/Graphics/SVG/1.1/DTD/svg11.dtd\">\n";
            snippet += "<svg " + SizeToSVG(size) + " version=\"1.1\"\n";
            snippet += " xmlns=\"http://www.w3.org/2000/svg\">\n";
            snippet += xml;
            snippet += "</svg>";
            // Only InRule is put back; the view keeps the last expression and the 500 by 300
            // bounds.
            view.InRule = false;
            return snippet;
        }

        /// <summary>
        /// Uses the view's current bounds as the canvas size and renders with no offset.
        /// </summary>
        public static string ExpressionToSVG(ExpressionView view)
        {
            Vector2 size = new Vector2(view.Bounds.Width, view.Bounds.Height);
            string snippet = "<?xml version=\"1.0\" standalone=\"no\"?>\n";
            snippet += "<!DOCTYPE svg PUBLIC \"-//W3C//DTD SVG 1.1//EN\" \"http://www.w3.org/Graphics/SVG/1.1/DTD/svg11.dtd\">\n";
            snippet += "<svg " + SizeToSVG(size) + " version=\"1.1\"\n";
            snippet += " xmlns=\"http://www.w3.org/2000/svg\">\n";
            Vector2 offset = new Vector2(0.0f, 0.0f);
            snippet += EntitiesToSVG(offset, view);
            snippet += "</svg>";
            return snippet;
        }

        /// <summary>
        /// Wraps everything in one group. Components that do not implement ISVGRenderable are
        /// skipped, and each renderable one receives the offset to apply to its own coordinates.
        /// </summary>
        public static string EntitiesToSVG(Vector2 offset, ExpressionView view)
        {
            string snippet = "<g>\n";
            
            foreach (Phantom.Core.Entity entity in view.entities)
            {
                foreach (var component in entity.Components)
                {
                    if (component is Renderers.ISVGRenderable)
                    {
                        snippet += ((Renderers.ISVGRenderable)component).GetSVG(offset);
                    }
                }
            }
            snippet += "</g>\n";
            return snippet;
        }
    }
}
