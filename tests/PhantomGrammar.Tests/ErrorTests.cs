using System;
using System.IO;
using PhantomGrammar.GrammarCore;
using Xunit;

namespace PhantomGrammar.Tests
{
    public class ErrorTests
    {
        // Files and arguments that cannot be used are reported in the module's errors.
        [Theory]
        [InlineData("OpenGrammar(\"missing.grm\")", "Grammar file not found")]
        [InlineData("OpenGrammar(\"bad.grm\")", "Unknown line in grammar file")]
        [InlineData("OpenFile(\"missing.map\")", "File not found")]
        [InlineData("ExecuteRule(\"nothing\", 10)", "Rules not found 'nothing'")]
        [InlineData("CreateVoronoiGraph(\"cell\", \"edge\", 10)", "use CreateVoronoiGraph")]
        public void UnusableInstructionIsReported(string instruction, string error)
        {
            var system = new GenerationSystem();
            system.FileContext = Path.Combine(AppContext.BaseDirectory, "Data") + "\\";
            var module = new GenerationModule(system);

            module.ApplyInstruction(new Instruction(instruction, module));

            Assert.Contains(module.Errors, e => e.Contains(error));
            Assert.NotNull(module.Output);
        }

        // A rule that cannot be read (bad.grm's "broken", no > separator) is reported and left out; the others run.
        [Fact]
        public void UnreadableRuleIsReportedAndLeftOut()
        {
            var system = new GenerationSystem();
            system.FileContext = Path.Combine(AppContext.BaseDirectory, "Data") + "\\";
            var module = new GenerationModule(system);

            module.ApplyInstruction(new Instruction("OpenGrammar(\"bad.grm\")", module));
            module.ApplyInstruction(new Instruction("Clear()", module));
            module.ApplyInstruction(new Instruction("Execute(10)", module));

            Assert.Equal("STRING c b", module.Output.ToString());
            Assert.Contains(module.Errors, e => e.Contains("No left, right hand seperator"));
        }

        // GenerateError reports its message where the output holds the pattern: found through a later option of an edge,
        // or through an undirected edge that runs the other way.
        [Theory]
        [InlineData("GRAPH a b b d e(0>1) e(0>2) e(2>3)", "GRAPH a b d e(0>1) e(1>2)")]
        [InlineData("GRAPH a b e(1<>0)", "GRAPH e(1<>2) a b")]
        public void GenerateErrorReportsAPatternInTheGraph(string output, string pattern)
        {
            var module = new GenerationModule(new GenerationSystem());
            module.Output = new Expression(module, output);
            module.Output.ClearReplaceIDs();

            module.ApplyInstruction(new Instruction("GenerateError(\"" + pattern + "\", \"found\")", module));

            Assert.Contains("found", module.Errors);
        }

        [Fact]
        public void UnknownModuleInputIsReportedAndTheSystemStillRuns()
        {
            var system = new GenerationSystem();
            system.OpenFromFile(GenerationSystemTests.DataPath("unknown.ldp"));

            Assert.Contains("Module 'Lonely' has an unknown input 'Nobody'.", system.Errors);
            system.Reset();
            Assert.Equal("Lonely", system.Execute().Name);
            Assert.Empty(system.GetModule("Lonely").Inputs);
        }

        // fold.ldp folds a tile map (not a graph) over a graph: the folding module fails and passes no token on.
        [Fact]
        public void FailedFoldIsKeptAndStopsTheChain()
        {
            var system = new GenerationSystem();
            system.OpenFromFile(GenerationSystemTests.DataPath("fold.ldp"));
            system.Reset();

            Assert.Equal("Fold", system.Execute().Name);
            Assert.Equal(ModuleState.Failed, system.GetModule("Fold").State);
        }
    }
}
