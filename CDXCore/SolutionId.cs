/*
 * Declares an internal solution id enum whose only member is Undefined, valued -1.
 */
namespace CDXCore
{
    internal enum SolutionId { Undefined = -1 }
}
