using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using CydeBex.Game.Entities;
using CydeBex.Game.Entities.PlayerPowers;
using CydeBex.Game.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Phantom.Core;
using PhantomGrammar.GrammarCore;
using Xunit;

namespace CydeBex.Tests
{
    /// <summary>
    /// The one Game1 of the test run (MonoGame allows one game a process). It lives on a thread of its
    /// own, which also runs every test step that touches it, so its graphics context stays current.
    /// </summary>
    public sealed class GameFixture : IDisposable
    {
        private readonly BlockingCollection<Action> steps = new BlockingCollection<Action>();
        private readonly Thread thread;

        public Game1 Game { get; private set; }

        public GameFixture()
        {
            thread = new Thread(() =>
            {
                foreach (Action step in steps.GetConsumingEnumerable())
                    step();
            });
            thread.Start();
            Do(() =>
            {
                Game = new Game1();
                Game.RunOneFrame();
            });
        }

        /// <summary>
        /// Runs a step on the game's thread and waits for it.
        /// </summary>
        public T Do<T>(Func<T> step)
        {
            T result = default(T);
            ExceptionDispatchInfo error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                steps.Add(() =>
                {
                    try
                    {
                        result = step();
                    }
                    catch (Exception e)
                    {
                        error = ExceptionDispatchInfo.Capture(e);
                    }
                    done.Set();
                });
                done.Wait();
            }
            error?.Throw();
            return result;
        }

        public void Do(Action step)
        {
            Do(() =>
            {
                step();
                return true;
            });
        }

        /// <summary>
        /// Runs whole frames of the game (update and draw; Tick, since RunOneFrame would begin the run anew) until the condition holds; fails after the given seconds.
        /// </summary>
        public void RunUntil(Func<bool> condition, double seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!Do(condition))
            {
                Assert.True(DateTime.Now < end, "condition not reached in " + seconds + " s");
                Do(() => Game.Tick());
            }
        }

        public void Frames(int count)
        {
            Do(() =>
            {
                for (int i = 0; i < count; i++)
                    Game.Tick();
            });
        }

        /// <summary>
        /// Runs frames for about the given time.
        /// </summary>
        public void RunFor(double seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
                Do(() => Game.Tick());
        }

        /// <summary>
        /// The game's state stack, bottom first.
        /// </summary>
        public List<GameState> States
        {
            get { return (List<GameState>)typeof(PhantomGame).GetField("states", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Game); }
        }

        public GameState Top
        {
            get { return States.LastOrDefault(); }
        }

        /// <summary>
        /// A small island: ~ sea, . grass, S sheep, P spawn, T tree, R rock, W water, H hunter spawn, 0 and 1 targets.
        /// </summary>
        public static readonly string[] Island =
        {
            "~~~~~~~~~~~~~~~~~~~~~~~~",
            "~......................~",
            "~.PP.........T.........~",
            "~.PP..SSS..............~",
            "~.....SSS.....0....R...~",
            "~.....SSS..............~",
            "~...................1..~",
            "~..W...................~",
            "~...................H..~",
            "~~~~~~~~~~~~~~~~~~~~~~~~",
        };

        /// <summary>
        /// Makes a play state (or the title) on the small island the only state of the game.
        /// </summary>
        public PlayState Play(bool title = false)
        {
            return Do(() =>
            {
                Dictionary<char, string> tiles = new Dictionary<char, string>
                {
                    { '~', "sea" }, { '.', "grass" }, { 'S', "sheep" }, { 'P', "spawn" }, { 'T', "tree" },
                    { 'R', "rock" }, { 'W', "water" }, { 'H', "hunter" }, { '0', "target0" }, { '1', "target1" },
                };
                string map = "TILEMAP " + Island[0].Length + " " + Island.Length + " "
                    + string.Join(" ", Island.SelectMany(row => row.Select(c => tiles[c])));
                PlayState state = new PlayState(new Expression(null, map));
                if (title)
                    state.ConvertToTitle();
                while (States.Count > 0)
                    Game.PopState();
                Game.PushState(state);
                Game.Tick();
                return state;
            });
        }

        /// <summary>
        /// Gives a dog the one power.
        /// </summary>
        public static void SetPower(Player dog, Component power)
        {
            dog.RemoveAllComponentsByType<KillPredators>();
            dog.RemoveAllComponentsByType<Rope>();
            dog.RemoveAllComponentsByType<PullPower>();
            dog.RemoveAllComponentsByType<Hugger>();
            dog.RemoveAllComponentsByType<Bark>();
            dog.RemoveAllComponentsByType<LumberJack>();
            dog.AddComponent(power);
        }

        /// <summary>
        /// Holds keys down as if pressed on the keyboard (MonoGame's own list of pressed keys).
        /// </summary>
        public void Press(params Keys[] keys)
        {
            Do(() => PressedKeys.AddRange(keys));
        }

        public void ReleaseAll()
        {
            Do(() => PressedKeys.Clear());
        }

        /// <summary>
        /// Types a line into the game window, as the keyboard's text input does, ending with Enter.
        /// </summary>
        public void Type(string line)
        {
            MethodInfo input = typeof(GameWindow).GetMethod("OnTextInput", BindingFlags.NonPublic | BindingFlags.Instance);
            Do(() =>
            {
                foreach (char c in line + "\r")
                    input.Invoke(Game.Window, new object[] { new TextInputEventArgs(c) });
            });
        }

        private static List<Keys> PressedKeys
        {
            get { return (List<Keys>)typeof(Keyboard).GetField("_keys", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); }
        }

        public void Dispose()
        {
            Do(() => Game.Dispose());
            steps.CompleteAdding();
            thread.Join();
        }
    }

    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<GameFixture>
    {
    }
}
