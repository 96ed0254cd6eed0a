/*
 * Holds one shared constant: a two-second confirmation duration, as a double.
 */
namespace Obvitia.Session.Archive;

public static class SummaryCopyFeedback
{
    public const double ConfirmationSeconds = 2d;
}
