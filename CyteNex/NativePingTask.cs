/*
 * Runs the native ping test for one NIC device and turns its JSON reply into a PingTaskResponse.
 * ExecuteAsync serializes the device index, MAC address, target IP and timeout to JSON, then calls
 * NativePingTestFunc on a worker thread with a progress callback and the address of a pinned
 * cancel byte that token cancellation sets to 1. The UTF-16 reply is read for returnCode,
 * returnMessage, state and progress, then mapped to a StatusId. Errors after the input is built
 * are caught: a parse failure gives code 777995826 and a failure to run gives 477995800.
 */
using CDXCore;
using CDXCore.Interfaces;

using Hp.Bridge.Client.BusinessLogic.NetworkBL.Data;
using Hp.Bridge.Client.BusinessLogic.NetworkBL.Diagnostics;
using HP.Vision.Utils.Logging;

using System;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace CyteNex
{
   public class NativePingTask : ICDXTask<PingTestInput, ITaskResponse, ITaskMetaData>
   {
      /// <summary>
      /// StdCall so native code can call the function pointer marshalled from nicProgCallback with
      /// one integer progress value per call.
      /// </summary>
      [UnmanagedFunctionPointer(CallingConvention.StdCall)]
      public delegate void ProgressCallback(int progress);

      private readonly ILogger _logger;

      private readonly NICDeviceInfo? _nicTaskInput;

      /// <summary>
      /// CharSet.Unicode marshals jsonInput as a UTF-16 string; the returned pointer addresses a
      /// UTF-16 JSON reply read with PtrToStringUni.
      /// </summary>
      [DllImport("ZenmeRio.dll", EntryPoint = "NativePingTestFunc", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
      public static extern IntPtr NativePingTestFunc(
         string? jsonInput,
         ProgressCallback nicProgCallback,
         IntPtr cancelFlag);

      /// <summary>
      /// Null arguments throw at once, so _nicTaskInput is non-null for the task's lifetime despite
      /// its nullable type.
      /// </summary>
      public NativePingTask(ILogger logger, NICDeviceInfo nicTaskInput)
      {
         _logger = logger ?? throw new ArgumentNullException(nameof(logger));

         _nicTaskInput = nicTaskInput
            ?? throw new ArgumentNullException(nameof(nicTaskInput));

      }

      /// <summary>
      /// Always the wired ping metadata; the response instead gets wired or wireless metadata
      /// chosen from the device Type.
      /// </summary>
      public ITaskMetaData MetaData { get => new NICWiredPingTaskMetaData(); }

      /// <summary>
      /// Executes the NIC Ping Test.
      /// </summary>
      public async Task<ITaskResponse> ExecuteAsync(
         System.Threading.CancellationToken cancellationToken,
         IProgress<int> progress,
         PingTestInput PingInput)
      {
         _logger.Normal(0, "NICPingTest - Enter to ExecuteAsync ");

         // These defaults reach the response if no native result arrives; endTime keeps this
         // entry-time value unless the native call returns.
         DateTime startTime = DateTime.UtcNow;
         DateTime endTime = DateTime.UtcNow;
         StatusId taskStatus = StatusId.ExecutionError;
         int returnCode = -1;
         string returnMessage = "Unknown";


         NICResult nicResult = new NICResult();
         var nicDevIndexNumber = _nicTaskInput!.DeviceIndexNumber;

         // Choose response metadata type based on the device type
         ITaskMetaData responseTaskMetaData;
         // Exact comparison with the enum name; every other Type, null included, selects the
         // wireless metadata.
         if (_nicTaskInput.Type == DeviceType.NICWired.ToString())
         {
            responseTaskMetaData = new NICWiredPingTaskMetaData();
         }
         else
         {
            responseTaskMetaData = new NICWirelessPingTaskMetaData();
         }

         // The anonymous member names become the JSON keys driveIndexNumber, macAddress, ip and
         // waitTime. This runs before the try, so an exception here, such as from a null
         // PingInput, escapes ExecuteAsync instead of producing a response.
         var testInput = new
         {
            driveIndexNumber = _nicTaskInput.DeviceIndexNumber,
            macAddress = _nicTaskInput.MACAddress,
            ip = PingInput.IPAddress,
            waitTime = PingInput.Timeout

         };

         // Serialize to JSON
         string jsonInput = JsonSerializer.Serialize(testInput);

         _logger.Normal(0, "NICPingTest - NIC Device IndexNUmber : " + nicDevIndexNumber);

         try
         {
            _logger.Normal(0, "NICPingTest - NIC Ping Test started executing ");

            startTime = DateTime.UtcNow;
            _logger.Normal(0, $"NICPingTest - Start Time of the test : {startTime}");

            // Passes each native progress value to the caller; with a null progress the callback
            // does nothing.
            ProgressCallback nicProgCallback = (p) =>
            {
               progress?.Report(p);
            };

            _logger.Normal(0, "NICPingTest - No issue still progress call back");

            // Keeps the delegate reachable while native code may call it, until the finally block
            // frees the handle.
            var delegateHandle = GCHandle.Alloc(nicProgCallback);

            string nativeTestResult = string.Empty;

            // The pinned handle holds a boxed copy of cancelByte, so the local stays 0 and only
            // the byte at the pinned address is shared with native code.
            byte cancelByte = 0;
            var cancelHandle = GCHandle.Alloc(cancelByte, GCHandleType.Pinned);
            IntPtr cancel = cancelHandle.AddrOfPinnedObject();
            CancellationTokenRegistration registration = default;

            _logger.Normal(0, "NICPingTest - No issue still memory pined");

            try
            {
               // An already-cancelled token runs this immediately, so the native call begins with
               // the flag set.
               registration = cancellationToken.Register(() =>
               {
                  Marshal.WriteByte(cancel, 0, 1);
               });

               // The blocking native call runs on a pool thread; a null returned pointer becomes
               // an empty string.
               nativeTestResult = await Task.Run(() =>
                  Marshal.PtrToStringUni(
                     NativePingTestFunc(jsonInput, nicProgCallback, cancel)) ?? string.Empty);

               _logger.Normal(0, "NICPingTest - Test Executed, Result from Native C++ dll : " + nativeTestResult);
            }
            catch (Exception ex)
            {
               _logger.Error(0, "NICPingTest - Test Execution Failed, not able to run/load native c++ dll  with exception : " + ex.Message);
               // The outer catch receives this and reports 477995800, after the finally below has
               // freed both handles.
               throw;
            }
            finally
            {
               // Disposing the registration before freeing the pinned byte stops the callback from
               // writing to released memory; a default registration disposes as a no-op.
               registration.Dispose();

               if (cancelHandle.IsAllocated)
               {
                  cancelHandle.Free();
               }

               if (delegateHandle.IsAllocated)
               {
                  delegateHandle.Free();
               }
            }

            endTime = DateTime.UtcNow;
            _logger.Normal(0, $"NICPingTest - End Time of the test : {endTime}");

            try
            {
               // An empty result makes Parse throw, which maps to the parse-error code.
               using var json = JsonDocument.Parse(nativeTestResult);
               // A numeric value or a numeric string is accepted, so 7 and "7" both give 7; "x",
               // other kinds or no property give -1, and a number too large for int throws into
               // the parse catch.
               if (json.RootElement.TryGetProperty("returnCode", out var returnCodeElem))
               {
                  if (returnCodeElem.ValueKind == JsonValueKind.Number)
                     returnCode = returnCodeElem.GetInt32();
                  else if (returnCodeElem.ValueKind == JsonValueKind.String && int.TryParse(returnCodeElem.GetString(), out var parsedReturnCode))
                     returnCode = parsedReturnCode;
                  else
                     returnCode = -1;
               }
               else
               {
                  returnCode = -1;
               }

               _logger.Normal(0, "NICPingTest - Test Result/Return Code : " + returnCode);
               // A JSON null becomes empty; a non-string value throws into the parse catch.
               returnMessage = (json.RootElement.TryGetProperty("returnMessage", out var retMsgElem) ? retMsgElem.GetString() : string.Empty) ?? string.Empty;


               // A missing or null state becomes UNKNOWN, matching none of the state names tested
               // below.
               string executionState = (json.RootElement.TryGetProperty("state", out var stateElem) ? stateElem.GetString() : "UNKNOWN") ?? "UNKNOWN";

               // Defaults to 0 when absent; a non-numeric value throws into the parse catch.
               int progressValue = (json.RootElement.TryGetProperty("progress", out var progressElem) ? progressElem.GetInt32() : 0);

               if (json.RootElement.TryGetProperty("IRQNumber", out var irqElem))
                  _ = irqElem.GetInt32();


               // The state check here is case-sensitive while the later ones are not, so a state
               // differing from Completed only in case, with another code, ends as ExecutionError.
               bool success = (returnCode == 277995715 || executionState == ExcecutionState.Completed.ToString());

               nicResult = new NICResult()
               {
                  Success = success,
                  Message = returnMessage,
                  ReturnCode = returnCode,
                  State = executionState,
                  Progress = progressValue
               };

               _logger.Normal(0, "NICPingTest - Storage Result : " + JsonSerializer.Serialize(nicResult));


               // The first match wins: state Cancelled with code 9 gives TimedOut, but state
               // Cancelled with code 477995800 gives Cancelled, because the Aborted-or-code test
               // comes first.
               if (success)
               {
                  taskStatus = StatusId.Completed;
               }
               else if (string.Equals(executionState, ExcecutionState.Aborted.ToString(), StringComparison.OrdinalIgnoreCase) ||
                        returnCode == 477995800)
               {
                  taskStatus = StatusId.Cancelled;
               }
               else if (string.Equals(executionState, ExcecutionState.Failed.ToString(), StringComparison.OrdinalIgnoreCase))
               {
                  taskStatus = StatusId.ExecutionError;
               }
               else if (string.Equals(executionState, ExcecutionState.Cancelled.ToString(), StringComparison.OrdinalIgnoreCase))
               {
                  taskStatus = StatusId.TimedOut;
               }
               else
               {
                  taskStatus = StatusId.ExecutionError;
               }
            }
            catch (Exception ex)
            {
               // Start and end times survive, but any partial result is replaced by a failed one
               // with zero progress.
               _logger.Error(0, "NICPingTest - Error to parsing NIC Ping Result JSON: " + ex.Message + " \n Native Test result is : " + nativeTestResult);

               returnCode = 777995826;
               returnMessage = "Failed to parse native test result in the test wrapper.";
               taskStatus = StatusId.ExecutionError;

               nicResult = new NICResult()
               {
                  Success = false,
                  Message = returnMessage,
                  ReturnCode = returnCode,
                  State = ExcecutionState.Failed.ToString(),
                  Progress = 0
               };
            }
         }

         catch (Exception ex)
         {
            _logger.Error(0, "NICPingTest - Error to Start the NIC Ping Test: " + ex.Message);

            // Reached when the native call fails, or for failures outside the inner handlers.
            returnCode = 477995800;
            returnMessage = "Test Not able to Start";
            taskStatus = StatusId.ExecutionError;
            nicResult = new NICResult()
            {
               Success = false,
               Message = returnMessage,
               ReturnCode = returnCode,
               State = ExcecutionState.Failed.ToString(),
               Progress = 0
            };
         }
         // Returned through the ITaskResponse interface; the device index and DUID come from the
         // construction-time device info, and the null-forgiving DUID is passed on unchecked.
         return new PingTaskResponse(
            responseTaskMetaData,
            startTime,
            endTime,
            returnCode,
            returnMessage,
            taskStatus,
            nicResult,
            nicDevIndexNumber,
            _nicTaskInput.DUID!,
            String.Empty,
            String.Empty,
            null);

      }
   }
}
