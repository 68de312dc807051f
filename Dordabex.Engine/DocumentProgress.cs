/*
 * Progress of a document job: a phase label with completed and total counts.
 */
namespace Dordabex.Engine;

public sealed record DocumentProgress(string Phase, int Completed, int Total)
{
    public const string PreparationPhase = "Подготовка страниц";
    public const string EncodingPhase = "Кодирование страниц";
    public const string FinalWritePhase = "Сохранение PDF";
}
