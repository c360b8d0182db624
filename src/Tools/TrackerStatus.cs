namespace TortaRix.Selfie.Tools 
{ 
    /// <summary>
    /// Defines the current face tracker state.
    /// </summary>
    public enum TrackerStatus
    {
        /// <summary>
        /// Off is zero, so it is the default for unset fields.
        /// </summary>
        Off,
        Ok,
        Recovering,
        Init,
    }
}
