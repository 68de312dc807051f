/*
 * Performs manual duplex scanning by running the same capture callback twice: first-pass pages are
 * appended and reported one by one, then the caller is asked how the second pass is ordered, then
 * second-pass pages are appended the same way. Once the counts match and the document still holds
 * exactly the expected pages, the fronts and backs are interleaved after the pages that existed
 * before. A cancelled order question returns false and keeps the fronts. A count mismatch throws
 * but leaves every received page saved in pass order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dordabex.Core;

namespace Dordabex.Engine;

/// <summary>
/// Последовательно получает страницы лицевого и оборотного проходов ручного
/// двустороннего сканирования и переупорядочивает их.
/// </summary>
public static class ManualDuplexCapture
{
    /// <summary>
    /// Выполняет два прохода сканирования и переупорядочивает страницы.
    /// </summary>
    /// <param name="document">Документ, в который добавляются страницы.</param>
    /// <param name="capture">Получение страниц конкретного прохода.</param>
    /// <param name="chooseReverseBacks">
    /// Запрос порядка страниц второго прохода. Значение false — сканер вернул их
    /// в нумерации физических сторон; null — действие отменено.
    /// </param>
    /// <param name="pageSaved">
    /// Обработчик получения уже сохранённой страницы.
    /// </param>
    /// <param name="token">Токен отмены длительного ввода-вывода.</param>
    public static async System.Threading.Tasks.Task<bool> RunAsync(
        DocumentSession document,
        System.Func<System.Threading.CancellationToken, IAsyncEnumerable<AcquiredPage>> capture,
        System.Func<int, System.Threading.CancellationToken,
            System.Threading.Tasks.Task<bool?>> chooseReverseBacks,
        System.Func<System.Guid, System.Threading.Tasks.Task> pageSaved,
        System.Threading.CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(chooseReverseBacks);
        ArgumentNullException.ThrowIfNull(pageSaved);
        token.ThrowIfCancellationRequested();

        // This snapshot lets the final check detect outside changes and keeps pre-existing pages
        // ahead of the scanned ones.
        var snapshotIds = document.Pages.Select(p => p.Id).ToArray();
        var frontIds = new List<System.Guid>();

        await foreach (var page in capture(token).WithCancellation(token))
        {
            // The title uses the page's position when it is added: with 3 existing pages, the
            // first scanned page becomes "Страница 4".
            var added = document.AddFromFile(page.Path,
                $"Страница {document.Pages.Count + 1}", page.Width,
                page.Height, page.DpiX, page.DpiY);
            frontIds.Add(added.Id);
            await pageSaved(added.Id);
            token.ThrowIfCancellationRequested();
        }

        token.ThrowIfCancellationRequested();
        // An empty first pass throws before the caller is asked about the second pass.
        if (frontIds.Count == 0)
        {
            throw new System.IO.IOException(
                "Первый проход сканирования не вернул ни одной страницы.");
        }

        var reverseBacks = await chooseReverseBacks(frontIds.Count, token);
        token.ThrowIfCancellationRequested();
        // The fronts already added are not removed when the caller cancels here.
        if (reverseBacks == null)
        {
            return false;
        }

        token.ThrowIfCancellationRequested();

        // Второй проход добавляет обороты в конец документа.
        var backIds = new List<System.Guid>();
        await foreach (var page in capture(token).WithCancellation(token))
        {
            var added = document.AddFromFile(page.Path,
                $"Страница {document.Pages.Count + 1}", page.Width,
                page.Height, page.DpiX, page.DpiY);
            backIds.Add(added.Id);
            await pageSaved(added.Id);

            // The check runs after saving, so with 3 fronts the fourth back is already in the
            // document when the exception is thrown.
            if (backIds.Count > frontIds.Count)
            {
                throw new System.IO.IOException(
                    "Оборотов больше, чем лицевых сторон. Все полученные страницы сохранены в порядке проходов.");
            }

            token.ThrowIfCancellationRequested();
        }

        token.ThrowIfCancellationRequested();
        if (backIds.Count < frontIds.Count)
        {
            throw new System.IO.IOException(
                "Оборотов меньше, чем лицевых сторон. Все полученные страницы сохранены в порядке проходов.");
        }

        token.ThrowIfCancellationRequested();
        // Any page added, removed or moved by other code during capture changes this sequence and
        // aborts the method before any reorder.
        var finalIds = document.Pages.Select(p => p.Id).ToArray();
        var expectedIds = snapshotIds.Concat(frontIds).Concat(backIds).ToArray();
        if (!finalIds.SequenceEqual(expectedIds))
        {
            throw new System.InvalidOperationException(
                "Документ был изменен во время выполнения двустороннего сканирования.");
        }

        var newOrder = DuplexOrder.Interleave(frontIds, backIds, reverseBacks.Value);
        // Pre-existing pages stay first in their original order, followed by the interleaved
        // scanned pages.
        document.Reorder(snapshotIds.Concat(newOrder));
        return true;
    }
}
