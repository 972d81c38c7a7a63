using System;
using System.Collections.Generic;
using System.Globalization;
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
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            system.OpenFromFile(DataPath("system.ldp"));
            CultureInfo.CurrentCulture = culture;
            system.Reset();
            system.Execute();

            Assert.Empty(system.Errors);
            Assert.Equal(0.5f, system.Design.Symbols[0].Vertices[0].X);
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

        // An input module's change is reapplied to the tile marked with the same index; tiles whose members hold no
        // index are passed over.
        [Fact]
        public void ReappliedInputPassesOverTilesWithoutAnIndex()
        {
            GenerationModule module = RuleTests.ModuleWithGrammar("TILEMAP 2 1 a(k=1) a(index=3)", "a > a");
            module.Input = module.Output.Clone();
            module.PreviousInput = module.Output.Clone();

            Assert.True(module.RankedReapplication(new Rule(module.Grammar, "0:a(index=3) > 0:b(index=3)"), 0, 3, new Dictionary<int, int>(), new List<int>()));

            Assert.Equal("TILEMAP 2 1 a(k=1) b(index=3)", module.Output.ToString());
        }
    }
}
