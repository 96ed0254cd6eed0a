/*
 * Names three slots with fixed values; default(CardsSlot) is Share, value 0.
 */
namespace Obvitia.Session.Archive;

public enum CardsSlot
{
    Share = 0,
    Strip = 1,
    None = 2,
}
