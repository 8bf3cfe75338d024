/*
 * Declares a SQLite collation named UTF8CI that compares strings under ru-RU culture rules with
 * case ignored, returning string.Compare's negative, zero or positive result.
 */
namespace DesktopClient.Logic
{
    using System.Data.SQLite;
    using System.Globalization;

    [SQLiteFunction(Name = "UTF8CI", FuncType = FunctionType.Collation)]
    public class SQLiteCaseInsensitiveCollation : SQLiteFunction
    {
        private static readonly CultureInfo _cultureInfo = CultureInfo.CreateSpecificCulture("ru-RU");

        public override int Compare(string x, string y)
        {
            return string.Compare(x, y, _cultureInfo, CompareOptions.IgnoreCase);
        }
    }
}
