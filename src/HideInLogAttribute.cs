using System;

namespace GallaTor.Logging {
    /// <summary>
    /// Marks a property whose value must stay out of logs.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class HideInLogAttribute : Attribute {
    }
}
