/*
 * Distinguishes two license kinds, Path and String, declared in that order.
 */
namespace LemonTree.Automation
{
    public enum LicenseType
    {
        Path,
        String
    }
}
