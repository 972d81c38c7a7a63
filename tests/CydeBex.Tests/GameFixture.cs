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
        private readonly Clock clock = new Clock();

        // MonoGame's Game.Update, which Tick calls: the game's update.
        private static readonly MethodInfo GameUpdate = typeof(Microsoft.Xna.Framework.Game).GetMethod("Update", BindingFlags.NonPublic | BindingFlags.Instance);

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
                Game.AddComponent(clock);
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
        /// Runs frames until the condition holds; fails after the given seconds of game time.
        /// </summary>
        public void RunUntil(Func<bool> condition, double seconds)
        {
            Do(() =>
            {
                double end = clock.Seconds + seconds;
                while (!condition())
                {
                    Assert.True(clock.Seconds < end, "condition not reached in " + seconds + " s of game time");
                    Frame();
                }
            });
        }

        public void Frames(int count)
        {
            Do(() =>
            {
                for (int i = 0; i < count; i++)
                    Frame();
            });
        }

        /// <summary>
        /// Runs frames for the given seconds of game time.
        /// </summary>
        public void RunFor(double seconds)
        {
            Do(() =>
            {
                double end = clock.Seconds + seconds;
                while (clock.Seconds < end)
                    Frame();
            });
        }

        /// <summary>
        /// One frame of the game drawn six times a second: nine updates of 1/60 s, then MonoGame's Tick with
        /// the tenth update and the draw (Tick, since RunOneFrame would begin the run anew). The time since the last frame is forgotten before the Tick, so that
        /// it updates once (seldom twice) however slowly the loaded machine runs: the game time between two
        /// checks does not depend on the machine's load.
        /// </summary>
        private void Frame()
        {
            for (int i = 1; i < 10; i++)
                GameUpdate.Invoke(Game, new object[] { new GameTime(TimeSpan.Zero, Game.TargetElapsedTime) });
            Game.ResetElapsedTime();
            Game.Tick();
        }

        /// <summary>
        /// Runs MonoGame's SDL event loop once, as its run loop does before each frame: it takes in gamepads plugged in or out.
        /// </summary>
        public void PumpEvents()
        {
            Do(() =>
            {
                object platform = typeof(Microsoft.Xna.Framework.Game).GetField("Platform", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Game);
                platform.GetType().GetMethod("SdlRunLoop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(platform, null);
            });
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
        /// The centre of a tile (56 px tiles).
        /// </summary>
        public static Vector2 Tile(int x, int y)
        {
            return new Vector2(x + 0.5f, y + 0.5f) * 56;
        }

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
                Frame();
                return state;
            });
        }

        /// <summary>
        /// Gives a dog the one power, as if it had been its only one (a removed Bark leaves its pull behind).
        /// </summary>
        public static void SetPower(Player dog, Component power)
        {
            dog.RemoveAllComponentsByType<KillPredators>();
            dog.RemoveAllComponentsByType<Rope>();
            dog.RemoveAllComponentsByType<PullPower>();
            dog.RemoveAllComponentsByType<Hugger>();
            dog.RemoveAllComponentsByType<Bark>();
            dog.RemoveAllComponentsByType<LumberJack>();
            dog.Pull = 1;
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

        /// <summary>
        /// Added to the game's global components: the game time, the sum of the elapsed times of its updates.
        /// </summary>
        private class Clock : Component
        {
            public double Seconds;

            public override void Update(float elapsed)
            {
                Seconds += elapsed;
                base.Update(elapsed);
            }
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
