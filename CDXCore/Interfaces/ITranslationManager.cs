namespace CDXCore.Interfaces
{
    /// <summary>
    /// 	A translation manager object stores resources pulled from the message tables, and allows
    /// 	translation to occur between the cultural codes for diagnostic resource files
    /// 	(as per WXE requirements that the client meet certain language and culture specifications).
    /// </summary>
    public interface ITranslationManager
    {
        /// <summary>
        /// 	The result of calling GetDisplayMessage with the current localized resource.
        /// </summary>
        string LocalizedResource { get; set; }

        /// <summary>
        /// 	Returns the display message for the specified resource key, of the currently
        /// 	specified culture.
        /// </summary>
        /// <param name="resourceKey">
        /// 	Resource key for the specified resource.
        /// </param>
        /// <returns>
        /// 	Display message for the specified resource key, as found in the message table for
        /// 	the current culture (or English (UK) as default).
        /// </returns>
        string GetDisplayMessage(string resourceKey);

        /// <summary>
        /// 	Gets all the messages for the current localized culture where the resource key
        /// 	contained the prefix passed in.
        /// </summary>
        /// <param name="prefix">
        /// 	Resource key prefix
        /// </param>
        /// <returns>
        /// 	A collection of the messages contained in resources where their keys have the specified
        /// 	prefix.
        /// </returns>
        IDictionary<string, string> GetMessagesThatContainPrefix(string prefix);

        /// <summary>
        /// 	Gets all the messages for the current default culture (en :-( ) where the resource key
        /// 	contained the prefix passed in.
        /// </summary>
        /// <param name="prefix">
        /// 	Resource key prefix
        /// </param>
        /// <returns>
        /// 	A collection of the messages contained in resources where their keys have the specified
        /// 	prefix.
        /// </returns>
        IDictionary<string, string> GetDefaultMessagesThatContainPrefix(string prefix);
    }
}
