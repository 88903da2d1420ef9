namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Lets net48 compile records and init-only setters; compiled into every project as an internal type.
    /// </summary>
    internal static class IsExternalInit
    {
    }
}
