namespace PhantomGrammar.GrammarCore
{
    /// <summary>
    /// A list of instructions (a STRING expression such as OpenGrammar("x.grm") Execute(100) IterateRule("r"))
    /// that a module runs on its output, one symbol per instruction.
    /// </summary>
    public class Recipe
    {
        public Expression Instructions;
        private GenerationModule module;
        private int current;

        public Recipe(GenerationModule module)
        {
            this.module = module;
            Instructions = new Expression(module, ExpressionType.String);
        }

        /// <summary>
        /// Runs all instructions from the first.
        /// </summary>
        public void Execute()
        {
            for (current = 0; current < Instructions.Symbols.Count; current++)
            {
                Instruction instruction = new Instruction(Instructions.Symbols[current], module);
                if (!module.Output.ApplyInstruction(instruction) && !module.ApplyInstruction(instruction))
                {
                    module.Errors.Add("Unknown instruction '" + instruction.Name + "'.");
                }
            }
        }

        /// <summary>
        /// Runs the whole recipe (the module always asks for a restart).
        /// </summary>
        public void Complete(bool restart)
        {
            Execute();
        }

        public int GetProgress()
        {
            if (Instructions.Symbols.Count == 0)
            {
                return 100;
            }
            return current * 100 / Instructions.Symbols.Count;
        }
    }
}
