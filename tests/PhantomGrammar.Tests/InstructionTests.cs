using System.IO;
using System.Linq;
using PhantomGrammar.GrammarCore;
using Xunit;

namespace PhantomGrammar.Tests
{
    public class InstructionTests
    {
        // recipe.ldp runs cave.rcp: register instructions, a grammar (script.grm, a symbol added by AddSymbol) whose right
        // hand's script spends an extra execution of its rule and whose rule script counts in a register, saved under a
        // name held in a register, then tile-map instructions on a loaded map.
        [Fact]
        public void RecipeModuleRunsModuleExpressionRuleAndRegisterInstructions()
        {
            File.Delete(GenerationSystemTests.DataPath("script.out"));
            var system = new GenerationSystem();
            system.OpenFromFile(GenerationSystemTests.DataPath("recipe.ldp"));
            system.Reset();
            system.Execute();

            Assert.Empty(system.Errors);
            var script = new Expression(new GenerationModule(system));
            script.OpenFile(GenerationSystemTests.DataPath("script.out"));
            Assert.Equal(2, script.Symbols.Count(s => s.Label == "c"));
            Assert.Equal(5, script.Symbols.Count(s => s.Label == "a"));
            Assert.Equal(6, system.GetRegister("hits"));
            system.Output.ClearReplaceIDs();
            Assert.Equal("TILEMAP 7 3 rock rock rock rock rock rock rock rock wall wall floor floor floor rock rock rock rock rock rock rock rock", system.Output.ToString());
        }
    }
}
