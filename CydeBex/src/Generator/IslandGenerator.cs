using System;
using System.IO;
using Phantom.Utils;
using PhantomGrammar.GrammarCore;

namespace CydeBex.Generator
{
    /// <summary>
    /// Runs the island's generation system in the background and publishes the tile map it outputs.
    /// </summary>
    public class IslandGenerator
    {
        public static readonly IslandGenerator Instance = new IslandGenerator();

        // The generation system that grows the island, shipped with the game's content.
        private static readonly string SystemFile = Path.Combine(AppContext.BaseDirectory, "Content", "Island", "island.ldp");

        private volatile GenerationSystem system;
        private volatile GenerationSystem executing;
        private volatile GeneratorStatus status = GeneratorStatus.Ready;
        private volatile Expression map;

        public GeneratorStatus Status
        {
            get { return status; }
        }

        /// <summary>
        /// The last island generated, set before Status becomes Done.
        /// </summary>
        public Expression Map
        {
            get { return map; }
        }

        /// <summary>
        /// Progress of the running generation system, 0 to 100.
        /// </summary>
        public int Progress
        {
            get
            {
                GenerationSystem current = system;
                if (current == null || current != executing)
                    return 0;
                return Math.Min(100, current.GetTotalProgress());
            }
        }

        /// <summary>
        /// Starts generating a new island; a generation still running is stopped and its island dropped.
        /// </summary>
        public void BuildPlace()
        {
            GenerationSystem current = new GenerationSystem();
            lock (this)
            {
                if (system != null)
                    system.RequestAbort = true;
                system = current;
                status = GeneratorStatus.Generating;
            }
            Asynchrony.Instance.Create(() => Generate(current), null).Start();
        }

        private void Generate(GenerationSystem current)
        {
            Expression output = null;
            try
            {
                current.OpenFromFile(SystemFile);
                current.Reset();
                executing = current;
                current.Execute();
                output = current.Output;
            }
            catch (Exception e)
            {
                current.Errors.Add(e.ToString());
            }

            lock (this)
            {
                if (system != current)
                    return;
                if (output != null && output.Type == ExpressionType.TileMap)
                {
                    map = output;
                    status = GeneratorStatus.Done;
                }
                else
                {
                    status = GeneratorStatus.Aborted;
                }
            }
        }
    }
}
