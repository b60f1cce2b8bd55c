/*
 * Five logging levels, declared from Quiet up to Diagnostic and numbered 0 through 4.
 */
namespace LemonTree.Automation
{
    public enum LoggingVerbosityEnum
    {
        Quiet,
        Minimal,
        Normal,
        Detailed,
        Diagnostic
    }
}
