/*
 * Declares an internal diagnostic id enum whose only member is Undefined, valued -1.
 */
namespace CDXCore
{
    internal enum CommonDiagnosticId { Undefined = -1 }
}
