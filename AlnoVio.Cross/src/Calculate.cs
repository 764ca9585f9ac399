/*
 * Turns a count of completed items out of a total into a whole-number percentage, held between 0
 * and 100.
 */
using System;
namespace AlnoVio.Cross
{
    public static class Calculate
    {
        public static double Progress(int completed, int total)
        {
            if (completed == 0 || total == 0)
            {
                return 0;
            }
            else if (completed >= total)
            {
                return 100;
            }

            // Truncates rather than rounds: 2 of 3 gives 66.67, which is returned as 66.
            return (int)(100 * ((double)completed / total));
        }
    }
}
