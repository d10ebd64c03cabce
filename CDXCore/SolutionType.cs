namespace CDXCore
{
    /// <summary>
    /// 	Enumerated types of solutions
    /// </summary>
    public enum SolutionType
    {
        /// <summary>
        /// Explicit numbers keep stored values fixed if members are reordered.
        /// </summary>
        Undefined = -1,
        Automatic = 0,
        Interactive = 1,
        HelpArticle = 2
    }
}
