using System;
using System.Collections.Generic;
using DesktopClient.Logic;
using DesktopClient.Model.Companies;

namespace DesktopClient.Network
{
    /// <summary>
    /// What the consultant:init reply tells about this operator's account. XMPPLayer fills it, and
    /// then keeps the last visitor list diff in VisitorList, guarded by SyncRoot.
    /// </summary>
    public class Session
    {
        public readonly object SyncRoot = new object();

        public List<WebVisitor> VisitorList { get; set; }

        /// <summary>
        /// Local time minus server time; added to the times the server sends.
        /// </summary>
        public TimeSpan ServerTimeShift { get; set; }

        public string OperatorName { get; set; }
        public string ContactEmail { get; set; }

        public EvaluationType EvaluationType { get; set; }
        public EvaluationState EvaluationState { get; set; }
        public int EvaluationDays { get; set; }
        public List<EvaluationLicense> Licenses { get; set; }

        /// <summary>
        /// Seconds between two visitor list requests.
        /// </summary>
        public int VisitorListRequestInterval { get; set; }

        public List<int> MyCompanies { get; set; }
        public List<int> MyDepartments { get; set; }
        public List<Company> Companies { get; set; }

        public bool RhEnabled { get; set; }
        public bool RcEnabled { get; set; }

        public string FirstMessage { get; set; }
        public string DefaultWelcome { get; set; }

        public string SiteUrl { get; set; }
        public string CabinetUrl { get; set; }
        public string HelpUrl { get; set; }
    }
}
