/*
 * Declares an internal class with no fields, whose parameterless constructor does nothing.
 */
namespace PhantomGrammar.GrammarCore
{
    class GenerationCheck
    {
        public GenerationCheck()
        {
        }
    }
}
