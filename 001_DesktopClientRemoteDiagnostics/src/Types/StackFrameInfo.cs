namespace RemoteDiagnostics.Types
{
    /// <summary>
    /// One frame of a captured stack. Frames are compared by value, so equal frames from different
    /// captures count as one dictionary key.
    /// </summary>
    public class StackFrameInfo
    {
        public int FileColumnNumber { get; set; }
        public int FileLineNumber { get; set; }
        public string FileName { get; set; }
        public int IlOffset { get; set; }
        public string MethodName { get; set; }
        public string Namespace { get; set; }
        public int NativeOffset { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as StackFrameInfo;
            // Every field takes part in the comparison, and two null strings count as equal.
            return other != null
                   && FileColumnNumber == other.FileColumnNumber
                   && FileLineNumber == other.FileLineNumber
                   && FileName == other.FileName
                   && IlOffset == other.IlOffset
                   && MethodName == other.MethodName
                   && Namespace == other.Namespace
                   && NativeOffset == other.NativeOffset;
        }

        public override int GetHashCode()
        {
            // unchecked lets the multiplications wrap instead of throwing in a checked build.
            unchecked
            {
                // Must combine exactly the fields Equals compares, or equal frames could get
                // different hashes.
                int hash = FileColumnNumber;
                hash = hash * 31 + FileLineNumber;
                // A null string hashes as 0, which matches Equals treating two nulls as equal.
                hash = hash * 31 + (FileName == null ? 0 : FileName.GetHashCode());
                hash = hash * 31 + IlOffset;
                hash = hash * 31 + (MethodName == null ? 0 : MethodName.GetHashCode());
                hash = hash * 31 + (Namespace == null ? 0 : Namespace.GetHashCode());
                hash = hash * 31 + NativeOffset;
                return hash;
            }
        }

        public override string ToString()
        {
            // For example, "App.Main in Program.cs:12:5 (IL 3, native 40)", with the line before
            // the column.
            return string.Format("{0}.{1} in {2}:{3}:{4} (IL {5}, native {6})",
                Namespace, MethodName, FileName, FileLineNumber, FileColumnNumber, IlOffset, NativeOffset);
        }
    }
}
