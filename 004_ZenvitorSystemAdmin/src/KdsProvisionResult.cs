/*
 * Declares a result holder that pairs a path with a status text.
 */
namespace Zenvitor.SystemAdmin
{
    sealed class KdsProvisionResult
    {
        internal string Path;
        internal string Status;
    }
}
