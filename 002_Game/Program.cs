namespace CydeBex
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Game1 joins the build with the game's missing classes.
        }
    }
}
