/*
 * Splits an ordered list of page ids into consecutive numbered groups of a fixed size, and the
 * last group takes whatever is left over. Empty or repeated ids are rejected before any group is
 * built.
 */
namespace Dordabex.Core;

public sealed record BatchGroup(int Number, IReadOnlyList<Guid> PageIds);

public static class BatchPlan
{
    public static IReadOnlyList<BatchGroup> FixedCount(IReadOnlyList<Guid> orderedPageIds, int pagesPerDocument)
    {
        ArgumentNullException.ThrowIfNull(orderedPageIds);
        // The 1 to 10000 range is checked first, so a bad size throws even when the list is empty.
        if (pagesPerDocument is < 1 or > 10000)
            throw new ArgumentOutOfRangeException(nameof(pagesPerDocument), pagesPerDocument, "Количество страниц на документ должно быть от 1 до 10000.");
        // All ids are validated before any group is made, so the method either returns a complete
        // plan or throws.
        var seen = new HashSet<Guid>();
        foreach (var id in orderedPageIds)
        {
            if (id == Guid.Empty) throw new ArgumentException("Идентификатор страницы не может быть пустым (Guid.Empty).", nameof(orderedPageIds));
            if (!seen.Add(id)) throw new ArgumentException($"Обнаружен дубликат идентификатора страницы: {id}.", nameof(orderedPageIds));
        }
        if (orderedPageIds.Count == 0) return Array.Empty<BatchGroup>();
        var groups = new List<BatchGroup>();
        var number = 1;
        // With 7 ids and 3 per document, offsets go 0, 3, 6 and the counts are 3, 3, 1, which
        // gives groups numbered 1, 2 and 3.
        for (var offset = 0; offset < orderedPageIds.Count; offset += pagesPerDocument)
        {
            var count = Math.Min(pagesPerDocument, orderedPageIds.Count - offset);
            var pageIds = new Guid[count];
            for (var i = 0; i < count; i++)
                pageIds[i] = orderedPageIds[offset + i];
            groups.Add(new BatchGroup(number++, Array.AsReadOnly(pageIds)));
        }
        return groups.AsReadOnly();
    }
}
