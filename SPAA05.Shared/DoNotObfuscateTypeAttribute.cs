using System;

namespace SPAA05.Shared
{
    /// <summary>
    /// Marks a type whose name must survive obfuscation.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface)]
    public class DoNotObfuscateTypeAttribute : Attribute
    {
    }
}
