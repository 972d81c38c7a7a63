using System;

namespace PhantomGrammar.Utils
{
    public static class Misc
    {
        /// <summary>
        /// The numbers 0 to n-1 in order.
        /// </summary>
        public static int[] OrderedSet(int n)
        {
            int[] set = new int[n];
            for (int i = 0; i < n; i++)
            {
                set[i] = i;
            }
            return set;
        }

        /// <summary>
        /// The numbers 0 to n-1 in random order.
        /// </summary>
        public static int[] RandomSet(int n, Random random)
        {
            int[] set = OrderedSet(n);
            for (int i = n - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                int k = set[i];
                set[i] = set[j];
                set[j] = k;
            }
            return set;
        }
    }
}
