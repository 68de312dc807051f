/*
 * Merges separately scanned front and back sides into reading order for manual duplex, rejecting
 * empty, unequal or repeated page lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dordabex.Core;

public static class DuplexOrder
{
    public static IReadOnlyList<Guid> Interleave(
        IReadOnlyList<Guid> fronts,
        IReadOnlyList<Guid> backs,
        bool reverseBacks)
    {
        if (fronts.Count == 0 || fronts.Count != backs.Count
            || fronts.Concat(backs).Distinct().Count() != fronts.Count * 2)
            throw new ArgumentException(
                "Для ручного дуплекса нужны разные страницы и одинаковое число сторон.");
        // Each front is followed by its back; with reverseBacks, fronts [A,B,C] and backs [z,y,x]
        // give A,x,B,y,C,z.
        return fronts.SelectMany((id, i) =>
            new[] { id, backs[reverseBacks ? backs.Count - 1 - i : i] }).ToArray();
    }
}
