/*
 * Categories of failure that Parse reports when rejecting pasted profile text.
 */
namespace Obvitia.Cards;

public enum ProfileImportErrorKind
{
    NotJson,
    WrongShape,
    Empty,
}
