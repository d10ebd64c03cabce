/*
 * Carries the outcome of running solutions for one device: the device, the diagnostic response
 * that led to them, an optional event writer and an overall result. No constructor fills the
 * task-response list; it is attached afterwards through SetTaskResponses and read back through
 * TaskResponses or GetTaskResponses.
 */
using CDXCore.Interfaces;
using System.Collections.Generic;
using System.Linq;

namespace CDXCore.BaseClasses
{
    public class BaseSolutionResult
    {
        private List<TaskResponse> internalTaskResponses = null;
        public List<TaskResponse> TaskResponses => internalTaskResponses;

        private IDevice internalDevice;
        public IDevice Device => internalDevice;

        public IEventWriter EventClass { get; set; }

        public TaskResponse DiagnosticResponse { get; set; }

        public OverallResult OverallResult { get; set; }

        public BaseSolutionResult()
        {
            // Only this constructor sets OverallResult explicitly; the others leave it at the
            // enum's default value.
            OverallResult = OverallResult.Unknown;
        }

        public BaseSolutionResult(List<TaskResponse> taskResponses, IDevice device)
        {
            this.internalDevice = device;

            if (taskResponses != null && taskResponses.Count > 0)
            {
                // The last response in the list is taken as the diagnostic one; a null or empty
                // list leaves DiagnosticResponse null.
                this.DiagnosticResponse = taskResponses.Last();
            }
        }

        public BaseSolutionResult(List<TaskResponse> taskResponses, IDevice device, IEventWriter eventClass)
        {
            this.internalDevice = device;
            // Unlike the two-argument overload, this one needs a non-null, non-empty list, because
            // Last throws otherwise.
            this.DiagnosticResponse = taskResponses.Last();
            this.EventClass = eventClass;
        }

        public BaseSolutionResult(List<TaskResponse> taskResponses, IDevice device, TaskResponse diagnosticResponse)
        {
            this.internalDevice = device;
            // Stores a new TaskResponse built from the given one, not the caller's instance.
            this.DiagnosticResponse = new TaskResponse(diagnosticResponse);
        }

        public BaseSolutionResult(IDevice device, TaskResponse diagnosticResponse, IEventWriter eventClass)
        {
            this.internalDevice = device;
            this.DiagnosticResponse = diagnosticResponse;
            this.EventClass = eventClass;
        }

        public bool HasTaskResponses()
        {
            if (internalTaskResponses != null && internalTaskResponses.Count > 0)
                return true;

            return false;
        }

        public void SetTaskResponses(List<TaskResponse> taskResponses)
        {
            internalTaskResponses = taskResponses;
        }

        public List<TaskResponse> GetTaskResponses()
        {
            return this.internalTaskResponses;
        }
    }
}
