// Stand-in for the CommonUtils library's Testing part: marks code excluded from coverage.
using System;

namespace CommonUtils.Testing
{
    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    public sealed class ExcludeFromCodeCoverageAttribute : Attribute
    {
    }
}
