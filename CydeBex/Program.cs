/*
 * Creates Game1, runs it until Run returns, then disposes it.
 */
namespace CydeBex
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            using (Game1 game = new Game1())
            {
                game.Run();
            }
        }
    }
}
