namespace DesktopClient.ViewModel.Visitors {
    /// <summary>
    /// Детализация посетителя
    /// </summary>
    public enum VisitorTemplates {

        /// <summary> Full visitor details frame </summary>
        Detailed,

        /// <summary>
        /// Short visitor details 
        /// </summary>                 
        Short,

        /// <summary>
        /// Presence only, no details frame       
        /// </summary>                
        Limited
    }
}
