namespace CDXCore
{
	/// <summary>
	/// 	Overall Result Values.
	/// </summary>
    public enum OverallResult
	{
		/// <summary>
		/// 	Overall Result Successful.
		/// </summary>
		Successful = 0,

		/// <summary>
		/// 	Overall Result Fail.
		/// </summary>
		Fail,

        /// <summary>
        ///  Overall Result CompletedWithErrors
        /// </summary>
        CompletedWithErrors,

		/// <summary>
		/// 	Overall Result Cancelled.
		/// </summary>
		Cancelled,

		/// <summary>
		/// 	Overall Result Unknown.
		/// </summary>
		Unknown
	}
}
