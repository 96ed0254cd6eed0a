/*
 * Two launch actions with explicit values; default(DeepLinkLaunchAction) is Normal, value 0.
 */
namespace Obvitia.Session;

public enum DeepLinkLaunchAction
{
    Normal = 0,
    HandOffToRunningInstance = 1,
}
