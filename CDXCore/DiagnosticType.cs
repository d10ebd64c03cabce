namespace CDXCore
{
	/// <summary>
	/// 	Enumerates the different types of diagnostics.
	/// </summary>
    public enum DiagnosticType
    {
        /// <summary>
        /// Hardware is the default value 0.
        /// </summary>
        Hardware,
        Software
    }
}
