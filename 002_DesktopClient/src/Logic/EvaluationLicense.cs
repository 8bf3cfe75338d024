/*
 * Plain data holder for an evaluation license: its validity dates, operator limit, evaluation
 * type, product and tariff. No checks are made.
 */
using System;

namespace DesktopClient.Logic
{
    public class EvaluationLicense
    {
        public DateTime Starts { get; set; }
        public DateTime Expires { get; set; }
        public int OperatorLimit { get; set; }
        public EvaluationType Type { get; set; }
        public Product Product { get; set; }
        public string Tariff { get; set; }
    }
}
