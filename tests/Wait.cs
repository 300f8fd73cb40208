using System;
using System.Threading;

namespace bravebex.tests
{
    static class Wait
    {
        /// <summary>
        /// Polls cond for up to ten seconds; true once it holds.
        /// </summary>
        public static bool until(Func<bool> cond)
        {
            DateTime end = DateTime.Now.AddSeconds(10);
            while (!cond())
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
