// Stand-in for the Phantom engine (not in the repo): written only from its callers.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Phantom.Graphics;

namespace Phantom.Core
{
    public delegate void ConsoleCommand(string[] args);

    /// <summary>
    /// The in-game console. The tilde key opens and closes it (Escape closes it too). A typed line
    /// runs the command registered under its first word, with the other words as arguments.
    /// While it is open (and until the keys are let go after closing) the game states are not updated,
    /// so what is typed does not also steer the game.
    /// </summary>
    public class Konsoul : Component
    {
        /// <summary>
        /// Lines of output kept and shown above the input line.
        /// </summary>
        private const int VisibleLines = 12;

        private SpriteFont font;
        private Dictionary<string, Tuple<string, ConsoleCommand>> commands = new Dictionary<string, Tuple<string, ConsoleCommand>>();
        private List<string> lines = new List<string>();
        private string input = "";
        private bool open;
        private bool holding;
        private KeyboardState previous;

        private SpriteBatch batch;
        private Texture2D white;

        public Konsoul(SpriteFont font)
        {
            this.font = font;
        }

        /// <summary>
        /// True while key presses belong to the console rather than to the game.
        /// </summary>
        internal bool Blocking
        {
            get { return open || holding; }
        }

        /// <summary>
        /// Registers a command; registering a name again replaces the earlier command.
        /// </summary>
        public void Register(string command, string help, ConsoleCommand handler)
        {
            commands[command] = Tuple.Create(help, handler);
        }

        /// <summary>
        /// Adds a line of output to the lines shown above the input line.
        /// </summary>
        public void AddLine(string line)
        {
            lines.Add(line);
        }

        public override void OnAdd(Component parent)
        {
            base.OnAdd(parent);
            PhantomGame.Game.Window.TextInput += OnTextInput;
        }

        public override void Update(float elapsed)
        {
            KeyboardState keyboard = Keyboard.GetState();
            if (open && (Pressed(keyboard, Keys.OemTilde) || Pressed(keyboard, Keys.Escape)))
            {
                open = false;
                holding = true;
            }
            else if (!open && Pressed(keyboard, Keys.OemTilde))
            {
                open = true;
            }
            if (holding && keyboard.GetPressedKeyCount() == 0)
                holding = false;
            previous = keyboard;
            base.Update(elapsed);
        }

        private bool Pressed(KeyboardState keyboard, Keys key)
        {
            return keyboard.IsKeyDown(key) && !previous.IsKeyDown(key);
        }

        private void OnTextInput(object sender, TextInputEventArgs e)
        {
            if (!open)
                return;
            char c = e.Character;
            if (c == '\b')
            {
                if (input.Length > 0)
                    input = input.Substring(0, input.Length - 1);
            }
            else if (c == '\r' || c == '\n')
            {
                Execute(input);
                input = "";
            }
            else if (c != '`' && c != '~' && !char.IsControl(c) && font.Characters.Contains(c))
            {
                input += c;
            }
        }

        private void Execute(string line)
        {
            lines.Add("> " + line);
            string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return;
            Tuple<string, ConsoleCommand> command;
            if (commands.TryGetValue(words[0], out command))
            {
                string[] args = new string[words.Length - 1];
                Array.Copy(words, 1, args, 0, args.Length);
                command.Item2(args);
            }
            else
            {
                lines.Add("Unknown command: " + words[0]);
                foreach (KeyValuePair<string, Tuple<string, ConsoleCommand>> known in commands)
                    lines.Add("  " + known.Key + (known.Value.Item1.Length > 0 ? " - " + known.Value.Item1 : ""));
            }
            if (lines.Count > VisibleLines)
                lines.RemoveRange(0, lines.Count - VisibleLines);
        }

        public override void Render(RenderInfo info)
        {
            base.Render(info);
            if (!open)
                return;
            GraphicsDevice device = PhantomGame.Game.GraphicsDevice;
            if (batch == null)
            {
                batch = new SpriteBatch(device);
                white = new Texture2D(device, 1, 1);
                white.SetData(new[] { Color.White });
            }

            int lineHeight = font.LineSpacing;
            int height = (lines.Count + 1) * lineHeight + 8;
            batch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);
            batch.Draw(white, new Rectangle(0, 0, device.Viewport.Width, height), Color.Black * 0.75f);
            Vector2 position = new Vector2(4, 4);
            for (int i = 0; i < lines.Count; i++)
            {
                batch.DrawString(font, lines[i], position, Color.White);
                position.Y += lineHeight;
            }
            batch.DrawString(font, "> " + input + "_", position, Color.Yellow);
            batch.End();
        }
    }
}
