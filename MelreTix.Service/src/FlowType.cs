namespace MelreTix.Service {
    /// <summary>
    /// A listing of available flowchart types.
    /// </summary>
    public enum FlowType {
        /// <summary>
        /// Process flow.
        /// </summary>
        Process, 
        /// <summary>
        /// Instance flow.
        /// </summary>
        Instance, 
        /// <summary>
        /// Instance Admin flow.
        /// </summary>
        InstanceAdmin
    }
}
