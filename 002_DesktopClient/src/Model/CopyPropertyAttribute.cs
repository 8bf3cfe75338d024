/*
 * Marks properties for copying; CopyProperties takes each public property of src's runtime type
 * that carries this attribute and hands Map a setter that writes its value to the same property on
 * dest.
 */
using System;
using System.Linq;
using System.Reflection;

namespace DesktopClient.Model
{
    [AttributeUsage(AttributeTargets.Property)]
    [Serializable]
    public class CopyPropertyAttribute : Attribute
    {
        public static void CopyProperties(object src, object dest)
        {
            src.GetType()
                .GetProperties()
                .Where(p => p.GetCustomAttributes(typeof(CopyPropertyAttribute), false).Length > 0)
                .Map(p => p.SetValue(dest, p.GetValue(src, null), null));
        }
    }
}
