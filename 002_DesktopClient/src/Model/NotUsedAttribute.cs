using System;

namespace DesktopClient.Classes
{
    /// <summary>
    /// Marks a member that is kept but no longer used.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class NotUsedAttribute : Attribute
    {
    }
}
