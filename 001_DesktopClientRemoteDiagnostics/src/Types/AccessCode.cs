using System;

namespace RemoteDiagnostics.Types
{
    /// <summary>
    /// The code that support generates (the "diagnostics" switch) and the operator types in to let
    /// remote diagnostics in: six random digits followed by two check digits, the first six taken
    /// as a number modulo 97.
    /// </summary>
    public static class AccessCode
    {
        private static readonly Random Random = new Random();

        public static string Generate()
        {
            int number;
            lock (Random)
                number = Random.Next(100000, 1000000);
            return number.ToString() + (number % 97).ToString("00");
        }

        public static bool Check(string code)
        {
            if (code == null)
                return false;
            code = code.Trim();
            int number, check;
            if (code.Length != 8
                || !int.TryParse(code.Substring(0, 6), out number)
                || !int.TryParse(code.Substring(6), out check))
                return false;
            return number >= 100000 && number % 97 == check;
        }
    }
}
