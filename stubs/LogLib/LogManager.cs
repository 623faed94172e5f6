// Stand-in for the host's LogLib library, which can't be had: debug lines go to the console.
using System;

namespace LogLib
{
    public static class LogManager
    {
        /// <summary>
        /// Writes one line with the level and the type name of the sender.
        /// </summary>
        public static void OutputDebugString(int nLevel, object sender, string strText)
        {
            Console.WriteLine("[{0}] {1}: {2}", nLevel, sender.GetType().Name, strText);
        }
    }
}
