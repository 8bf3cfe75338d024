// Stands in for JetBrains' RelatedFile attribute, which the served JetBrains.Annotations package
// does not hold. It only names the file that goes with a class (e.g. its XAML).

using System;

namespace JetBrains.Annotations
{
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
  public sealed class RelatedFileAttribute : Attribute
  {
    public RelatedFileAttribute(string fileName)
    {
      FileName = fileName;
    }

    public string FileName { get; private set; }
  }
}
