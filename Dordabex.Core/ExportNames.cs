/*
 * Builds the full output paths for a batch of single-page image exports, checking format, number
 * range, folder, name collisions and existing files before any path is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dordabex.Core;

public static class ExportNames
{
    public static IReadOnlyList<string> Images(
        ScanSettings settings, int count, DateTime? date = null)
    {
        settings.Validate();
        if (settings.Format is ExportFormat.Pdf or ExportFormat.Tiff || count <= 0)
            throw new ArgumentException(
                "Нужен постраничный формат и хотя бы одна страница.");
        // The cast to long keeps the sum from overflowing; NextNumber 999,999,998 with count 2
        // ends at 999,999,999 and passes, while count 3 fails.
        if ((long)settings.NextNumber + count - 1 > 999_999_999)
            throw new ArgumentException(
                "Не хватает номеров файлов. Измените следующий номер.");
        if (!Directory.Exists(settings.OutputFolder))
            throw new DirectoryNotFoundException(
                "Выберите существующую папку сохранения.");
        var instant = date ?? DateTime.Now;
        // Each path uses its own copy of the settings with the number advanced by i, and all share
        // one instant.
        var paths = Enumerable.Range(0, count).Select(i =>
            Path.Combine(settings.OutputFolder,
                (settings with { NextNumber = settings.NextNumber + i })
                    .NextFilename(instant))).ToArray();
        // Case-insensitive duplicates mean the name pattern produced the same name for different
        // numbers.
        if (paths.Distinct(StringComparer.OrdinalIgnoreCase).Count() != paths.Length)
            throw new ArgumentException(
                "Добавьте счётчик <###> в шаблон имени.");
        if (paths.Any(File.Exists))
            throw new IOException(
                "Один из файлов уже существует. Измените шаблон или следующий номер.");
        return paths;
    }
}
