namespace CDXCore.Samples.Utilities
{
    internal partial class FakeWin135EventWriter
    {
        /// <summary>
        /// 	Prints the payload instead of writing it to the event log.
        /// </summary>
        public Task<OverallResult> WriteEventAsync(string payload)
        {
            Console.WriteLine(payload);
            return Task.FromResult(OverallResult.Successful);
        }

        public async Task<OverallResult> WriteEventsAsync(IList<string> payloadList)
        {
            foreach (string payload in payloadList)
            {
                await WriteEventAsync(payload);
            }
            return OverallResult.Successful;
        }
    }
}
