using System;

namespace AmaUtils
{
    /// <summary>
    /// Marks code that talks to hardware or the OS and is left out of coverage.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Constructor)]
    public class ExcludeFromCoverageAttribute : Attribute
    {
    }
}
