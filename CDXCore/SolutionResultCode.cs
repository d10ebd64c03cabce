/*
 * Internal solution result codes: Undefined is -1, and SolutionFixPassed follows as 0.
 */
namespace CDXCore
{
    internal enum SolutionResultCode { Undefined = -1, SolutionFixPassed }
}
