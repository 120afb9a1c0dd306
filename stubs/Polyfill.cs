// Compatibility members for net48: Array.Fill, the one-argument Array.Clear and Interlocked.Or/And
// came with later .NET versions; ULA, EINT and Sprites call them as written.
using System;
using System.Threading;

namespace LordeNo
{
    internal static class Polyfill
    {
        extension(Array)
        {
            public static void Fill<T>(T[] array, T value, int startIndex, int count)
            {
                for (int i = startIndex; i < startIndex + count; i++) array[i] = value;
            }

            public static void Clear(Array array)
            {
                Array.Clear(array, 0, array.Length);
            }
        }

        extension(Interlocked)
        {
            public static int Or(ref int location, int value)
            {
                int old;
                do { old = location; } while (Interlocked.CompareExchange(ref location, old | value, old) != old);
                return old;
            }

            public static int And(ref int location, int value)
            {
                int old;
                do { old = location; } while (Interlocked.CompareExchange(ref location, old & value, old) != old);
                return old;
            }
        }
    }
}
