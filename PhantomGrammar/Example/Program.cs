/*
 * Command-line entry point that runs a generation-system file and prints its output and errors.
 * Unless --print is given or execution returns no module, it then opens ExampleGame on the system
 * and the module that ran last.
 */
using System;
using System.IO;
using PhantomGrammar.GrammarCore;

namespace PhantomGrammarExample
{
    public static class Program
    {
        // Usage: PhantomGrammarExample [--print] <file.ldp>
        public static int Main(string[] args)
        {
            bool printOnly = false;
            string file = null;

            // Any argument other than --print is taken as the file; when several are given, the
            // last one wins.
            foreach (string arg in args)
            {
                if (arg == "--print")
                {
                    printOnly = true;
                }
                else
                {
                    file = arg;
                }
            }

            if (file == null || !File.Exists(file))
            {
                Console.Error.WriteLine("Usage: PhantomGrammarExample [--print] <file.ldp>");
                // Exit codes: 2 for a missing or nonexistent file, 1 when errors were collected in
                // print-only mode, 0 otherwise.
                return 2;
            }

            // Run the generation system
            GenerationSystem system = new GenerationSystem();
            system.OpenFromFile(file);
            system.Reset();
            Module last = system.Execute();

            Console.WriteLine(system.Output != null ? system.Output.ToString() : "No output.");
            foreach (string error in system.Errors)
            {
                Console.Error.WriteLine(error);
            }

            // With no module returned there is nothing for the output view to show, so the window
            // is skipped.
            if (printOnly || last == null)
            {
                return system.Errors.Count > 0 ? 1 : 0;
            }

            // Show the system and its output in the editor views
            using (ExampleGame game = new ExampleGame(system, last))
            {
                game.Run();
            }

            return 0;
        }
    }
}
