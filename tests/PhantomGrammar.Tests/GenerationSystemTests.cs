using System;
using System.IO;
using System.Linq;
using PhantomGrammar.GrammarCore;
using Xunit;

namespace PhantomGrammar.Tests
{
    public class GenerationSystemTests
    {
        internal static string DataPath(string name)
        {
            return Path.Combine(AppContext.BaseDirectory, "Data", name);
        }

        // system.ldp: a grammar module (grow.grm) feeds a recipe module (finish.rcp), whose output a check tests
        // against a register before it activates the module that saves the map.
        [Fact]
        public void SystemFileRunsItsModuleChainToTheSavedMapAndSavesBackToTheSameText()
        {
            File.Delete(DataPath("system.map"));
            var system = new GenerationSystem();
            system.OpenFromFile(DataPath("system.ldp"));
            system.Reset();
            system.Execute();

            Assert.Empty(system.Errors);
            var map = new Expression(new GenerationModule(system));
            map.OpenFile(DataPath("system.map"));
            Assert.Equal(ExpressionType.TileMap, map.Type);
            Assert.Equal(5, map.Symbols.Count(s => s.Label == "grass"));
            Assert.Equal(11, map.Symbols.Count(s => s.Label == "sea"));
            Assert.Equal(map.ToString(), system.Output.ToString());
            Assert.Equal(4, system.GetRegister("target"));
            Assert.Equal("tests", system.GetOption("author", ""));

            system.SaveToFile(DataPath("system.saved.ldp"));
            Assert.Equal(File.ReadAllText(DataPath("system.ldp")), File.ReadAllText(DataPath("system.saved.ldp")));
        }
    }
}
