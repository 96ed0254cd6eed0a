/*
 * Lists five summary formats with explicit values; default(SummaryFormat) is Email, value 0.
 */
namespace Obvitia.Session.Archive;

public enum SummaryFormat
{
    Email = 0,
    Short = 1,
    Detailed = 2,
    Checklist = 3,
    Map = 4,
}
