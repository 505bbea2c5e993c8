/*
 * Shuffles a list in place: it moves a random element to the front iterationsNumber times and
 * returns the same list.
 */
using System;
using System.Collections.Generic;

public static class ListExtension
{
    static System.Random rnd = new System.Random(Environment.TickCount);

    public static List<T> Randomize<T>(this List<T> list, int iterationsNumber = 25)
    {
        for (int step = 0; step < iterationsNumber; step++)
        {
            var index = rnd.Next(list.Count);
            var item = list[index];

            // Remove drops the first equal item, which may differ from index.
            list.Remove(item);

            list.Insert(0, item);
        }

        return list;
    }
}
