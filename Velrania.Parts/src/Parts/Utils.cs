/*
 * Assert throws a plain Exception carrying the message when the condition is false, and the
 * graph-building code uses it to stop on malformed expressions.
 */
using System;

namespace Velrania.Parts
{
    public static class Utils
    {
        public static void Assert(bool condition, string message)
        {
            if (!condition)
                throw new Exception(message);
        }
    }
}
