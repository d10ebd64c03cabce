/*
 * Exposes task responses, each mapped to its list of solutions, and the device they belong to, as
 * read-only views over private fields that start null and that no member of this class assigns.
 */
using CDXCore.Interfaces;
using System.Collections.Generic;

namespace CDXCore.BaseClasses
{
    public class BaseDiagnosticResult
    {
        public BaseDiagnosticResult()
        { }

        private Dictionary<TaskResponse, List<ICDXSolution>> internalTaskResponses = default;
        public Dictionary<TaskResponse, List<ICDXSolution>> TaskResponses => internalTaskResponses;

        private IDevice internalDevice = default;
        public IDevice Device => internalDevice;

    }
}
