/*
 * Runs grammar rules end to end. ModuleWithGrammar builds a module whose output is parsed from
 * text and whose grammar holds one rule per line. The theories apply one instruction and compare
 * the printed output with an empty error list. Smaller tests cover cloning a rule under a
 * comma-decimal culture, Evaluator.NeedEvaluate, and a requested abort. The assembly attribute
 * turns off parallel runs for every test class in this assembly, not just this one.
 */
using System.Globalization;
using PhantomGrammar.GrammarCore;
using Xunit;

// The evaluator keeps its working lists in static fields, as the library runs one generation at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PhantomGrammar.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Also used by GenerationSystemTests. Split('\n') turns "a &gt; a b\nb &gt; a" into two
        /// rules, kept in order.
        /// </summary>
        internal static GenerationModule ModuleWithGrammar(string start, string rules)
        {
            var module = new GenerationModule(new GenerationSystem());
            module.Output = new Expression(module, start);
            module.Output.ClearReplaceIDs();
            // The grammar takes the type of the parsed start expression.
            module.Grammar = new Grammar(module.Output.Type, module);
            foreach (string rule in rules.Split('\n'))
            {
                // Each line is parsed into its own Rule on this grammar.
                module.Grammar.Rules.Add(new Rule(module.Grammar, rule));
            }
            return module;
        }

        // A grammar rewrites each expression type, run by the module's Execute, ExecuteLSystem and ExecuteCellular instructions.
        [Theory]
        [InlineData("STRING a b a", "a > c", "Execute(10)", "STRING c b c")]
        [InlineData("GRAPH a b e(0>1)", "0:a 1:b 2:e(0>1) > 0:a 1:c 2:e(0>1) 3:d 4:e(1>3)", "Execute(1)", "GRAPH a c e(0>1) d e(1>3)")]
        [InlineData("TILEMAP 3 1 water water grass", "TILEMAP 2 1 water grass > TILEMAP 2 1 grass grass", "Execute(10)", "TILEMAP 3 1 grass grass grass")]
        [InlineData("SHAPE p(x=10f, y=5f)", "p(x=0f, y=0f) > q(x=1f, y=0f)", "Execute(1)", "SHAPE q(x=11f, y=5f)")]
        [InlineData("VORONOI 100 100 a(x=20f, y=30f) b(x=70f, y=60f) e(0<>1)", "a > c", "Execute(10)", "VORONOI 100 100 c(x=20f, y=30f) b(x=70f, y=60f) e(0<>1)")]
        [InlineData("STRING a", "a > a b\nb > a", "ExecuteLSystem(4)", "STRING a b a a b a b a")]
        [InlineData("TILEMAP 3 3 o o o o x o o o o", "spread(gt=1) = TILEMAP 2 1 o x > TILEMAP 2 1 x x", "ExecuteCellular(1)", "TILEMAP 3 3 o x o x x x o x o")]
        [InlineData("STRING x a a a", "r(max=2) = 0:x 1:a > {0(prob=0f) = 0:b 1:x} | {1 = 0:c 1:x}", "Execute(10)", "STRING c c x a")]
        [InlineData("SHAPE room(x=0f, y=0f, x1=4f, y1=0f, x2=4f, y2=4f, x3=0f, y3=4f)",
            "room(x=0f, y=0f, x1=1f, y1=0f, x2=1f, y2=1f, x3=0f, y3=1f) > half(x=0f, y=0f, x1=0.5f, y1=0f, x2=0.5f, y2=1f, x3=0f, y3=1f) room(x=0.5f, y=0f, x1=1f, y1=0f, x2=1f, y2=1f, x3=0.5f, y3=1f)", "Execute(2)",
            "SHAPE half(x=0f, y=0f, x1=2f, y1=0f, x2=2f, y2=4f, x3=0f, y3=4f) half(x=2f, y=0f, x1=3f, y1=0f, x2=3f, y2=4f, x3=2f, y3=4f) room(x=3f, y=0f, x1=4f, y1=0f, x2=4f, y2=4f, x3=3f, y3=4f)")]
        [InlineData("STRING a b a b", "a > c c", "ExecuteCellular(1)", "STRING c c b c c b")]
        [InlineData("STRING a", "a > a b\nb > a", "ExecuteLSystem((1+1)*2)", "STRING a b a a b a b a")]
        public void GrammarRewritesTheExpression(string start, string rules, string instruction, string expected)
        {
            // Worked case: ExecuteLSystem(4) with a > a b and b > a rewrites a → a b → a b a → a b
            // a a b → a b a a b a b a. The argument (1+1)*2 evaluates to the same 4.
            // ExecuteCellular(1) rewrites every a at once, so a b a b becomes c c b c c b.
            GenerationModule module = ModuleWithGrammar(start, rules);

            // The instruction must report success.
            Assert.True(module.ApplyInstruction(new Instruction(instruction, module)));

            Assert.Equal(expected, module.Output.ToString());
            // Errors must also stay empty, so a run that logs an error fails even when its output
            // matches.
            Assert.Empty(module.Errors);
        }

        // What a left hand matches (labels, *, !x, members) and how a right hand rewrites (members, operators,
        // evaluated values, =N labels, edge ends); a rule that matches nothing gives way to the next.
        [Theory]
        [InlineData("STRING a(k=1) a(k=2)", "a(k=2) > b", "Execute(10)", "STRING a(k=1) b(k=2)")]
        [InlineData("STRING a b", "!a > c", "Execute(10)", "STRING a c")]
        [InlineData("STRING a b", "0:* 1:b > 0:c 1:=0", "Execute(1)", "STRING c a")]
        [InlineData("STRING a(n=1)", "r(max=1) = a > a(n+=2)", "Execute(10)", "STRING a(n=3)")]
        [InlineData("STRING a", "r(max=1) = a > a(n=1D1+4)", "Execute(10)", "STRING a(n=5)")]
        [InlineData("GRAPH a b e(0>1)", "0:a 1:b 2:e(0>1) > 0:a 1:b 2:e(1>0)", "Execute(1)", "GRAPH a b e(1>0)")]
        [InlineData("STRING a", "never = z > y\nfallback = a > b", "TryRule(\"never\", \"fallback\")", "STRING b")]
        [InlineData("STRING a", "r = a > {0 = b a > MultiplyProbability(0)}", "Execute(10)", "STRING b a")]
        [InlineData("TILEMAP 1 1 a(n=0)", "r = a > {0 = a(n+=1) > IncrementRuleProbability(-1)}", "Execute(10)", "TILEMAP 1 1 a(n=1)")]
        [InlineData("SHAPE p(x=0f, y=0f)", "r = p(x=0f, y=0f) > {0 = p(x=1f, y=0f) > MultiplyRuleProbability(0)}", "Execute(10)", "SHAPE p(x=1f, y=0f)")]
        [InlineData("STRING a", "r(max=1) = a > a(n=(2+3)-1)", "Execute(10)", "STRING a(n=4)")]
        [InlineData("STRING a", "r(con=\"\\\"a,b\\\" != \\\"a,b\\\"\") = a > c", "Execute(10)", "STRING a")]
        [InlineData("GRAPH a b e(1<>0)", "0:e(1<>2) 1:a 2:b > 0:e(1<>2) 1:a 2:c", "Execute(1)", "GRAPH a c e(0<>1)")]
        public void RuleMatchesAndRewrites(string start, string rules, string instruction, string expected)
        {
            // Reuses the theory body, so these cases get the same success, output and empty-error
            // checks.
            GrammarRewritesTheExpression(start, rules, instruction, expected);
        }

        // A rule's clone reads the text the rule prints, whatever the culture's decimal separator.
        [Fact]
        public void RuleClonesWithItsMembers()
        {
            GenerationModule module = ModuleWithGrammar("STRING a", "r = a > {0(prob=0.5f) = b}");
            CultureInfo culture = CultureInfo.CurrentCulture;
            // de-DE uses a comma as its decimal separator, so a clone that printed and reread 0.5
            // by the current culture would not get 0.5 back. The culture is restored right after
            // Clone.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            Rule clone = module.Grammar.Rules[0].Clone();
            CultureInfo.CurrentCulture = culture;

            // The clone's first right-hand option keeps probability 0.5.
            Assert.Equal(0.5f, clone.Right[0].Probability);
            Assert.Empty(module.Errors);
        }

        // Evaluator.NeedEvaluate tells a value with operators or variables from a plain one.
        [Theory]
        [InlineData("n+1", true)]
        [InlineData("hits", true)]
        [InlineData("12", false)]
        public void EvaluatorTellsWhatNeedsEvaluating(string value, bool expected)
        {
            // "n+1" has an operator, "hits" is a variable name and "12" is a plain number.
            Assert.Equal(expected, Evaluator.NeedEvaluate(value));
        }

        // A run the system is asked to abort (the game asking for a new island) stops before its next rewrite.
        [Fact]
        public void ExecutionStopsWhenTheSystemIsAskedToAbort()
        {
            GenerationModule module = ModuleWithGrammar("STRING a a", "a > b");
            // The abort is requested before the instruction runs: the instruction still reports
            // true, but no a is rewritten.
            module.Context.RequestAbort = true;

            Assert.True(module.ApplyInstruction(new Instruction("Execute(10)", module)));

            Assert.Equal("STRING a a", module.Output.ToString());
        }
    }
}
