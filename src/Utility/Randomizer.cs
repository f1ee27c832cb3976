/*
 * Shuffles an array in place with a Fisher–Yates pass, swapping each position n with a random
 * index in 0..n.
 */
using System;

namespace Shared.Utility;

public static class Randomizer
{
    public static void Randomize<T>(T[] items)
    {
        Random rng = new Random();
        int n = items.Length;
        while (n > 1)
        {
            n--;
            int k = rng.Next(n + 1);
            T value = items[k];
            items[k] = items[n];
            items[n] = value;
        }
    }
}
