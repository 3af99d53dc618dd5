/*
 * Holds the fixed character length of every shared-memory string field.
 */
namespace PELRAVEL.CommandCenter
{
    internal static class Constants
    {
        internal const int MAX_PATH = 260;
    }
}
