using System;

namespace SPAA05.Shared
{
    /// <summary>
    /// Marks a member whose name must survive obfuscation.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public class DoNotObfuscateAttribute : Attribute
    {
    }
}
