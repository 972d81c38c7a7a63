using Phantom.Culture.Buildings.Structure;

namespace PhantomGrammar.GrammarCore
{
    class GenerationCheck
    {
        public GenerationCheck()
        {
        }
    }
}
