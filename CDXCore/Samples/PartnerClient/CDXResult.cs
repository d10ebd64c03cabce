/*
 * Plain holder for a diagnostic outcome: the pass flag, extra key/value data, and the pass,
 * failure and chosen diagnostic IDs.
 */
using System.Collections.Generic;

namespace CDXCore.Samples.PartnerClient
{
    internal class CDXResult
    {
        internal bool isPassed;
        internal Dictionary<string, string> additionalInfo;
        internal string DiagID;
        internal string FailureID;
        internal string PassID;
    }
}
