/*
 * Runs the battery diagnostic and turns the diagnosis into a CDXResult. The result starts as not
 * passed with empty IDs. A returned diagnosis supplies its properties, the pass and failure IDs
 * when a PassID entry exists, the passed flag when its result is Pass, and a DiagID picked from
 * the two IDs.
 */
using CDXCore.Interfaces;
using CDXCore.Samples.Diagnostics;
using CDXCore.Samples.Utilities;
using CDXCore.Samples.Tasks;
using CDXCore.Samples.Factories;
using Microsoft.Extensions.Logging;
using CDXCore.BaseClasses;
using CDXCore;
using System;
using System.Threading.Tasks;

namespace CDXCore.Samples.PartnerClient
{
    internal class SureCheckSampleCaller
    {

        internal async Task<CDXResult> RunBatteryDiagnostic()
        {
            CDXResult result = new CDXResult()
            {
                isPassed = false, additionalInfo = [], DiagID = "", FailureID = "", PassID = ""
            };

            IEventWriter eventWriter = new FakeWin135EventWriter();
            IDeviceCollector deviceCollector = new FakeFusionDeviceCollector();
            CancellationTokenSource cts = new();
            CancellationToken token = cts.Token;

            IProgress<int> progress = new Progress<int>(prog => { });
            using ILoggerFactory loggerFactory = new LoggerFactory();
            
           


            BatteryHealthDiagnosis diagnosis = await new SampleBatteryDiagnostic(eventWriter, loggerFactory).DiagnoseAsync(token, progress, null!);


            if (diagnosis != null)
            {
                result.additionalInfo = diagnosis.AdditionalData;
                if (diagnosis.AdditionalData.TryGetValue("PassID", out _))
                {
                    result.PassID = diagnosis.AdditionalData["PassID"];
                    // FailureID is read with the indexer, so it must exist whenever PassID does,
                    // or a KeyNotFoundException is thrown.
                    result.FailureID = diagnosis.AdditionalData["FailureID"];
                }

                if (diagnosis.OverallResult == StatusId.Pass)
                {
                    result.isPassed = true;
                }

                // Prefers the pass ID. With PassID "" and FailureID "F1", DiagID becomes "F1".
                result.DiagID = result.PassID != "" ? result.PassID : result.FailureID;
            }

            return result;
        }


    }
}
