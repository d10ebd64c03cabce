/*
 * Runs the native IRQ test for one NIC device and turns its JSON reply into an IRQTaskResponse.
 * ExecuteAsync passes the device index, a progress callback and the address of a pinned cancel
 * byte to NativeIRQTestFunc on a worker thread, and cancelling the token writes 1 into that byte.
 * The returned UTF-16 string is read for returnCode, returnMessage, state, progress and IRQNumber,
 * then mapped to a StatusId. Failures during the run are caught rather than thrown: a parse
 * failure gives code 777995826 and a failure to run gives 477995800.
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
   public class NativeIRQTask : ICDXTask<object, IRQTaskResponse, ITaskMetaData>
   {
      /// <summary>
      /// StdCall so the native side can invoke the function pointer that the marshaller creates for
      /// nicProgCallback, passing one integer progress value per call.
      /// </summary>
      [UnmanagedFunctionPointer(CallingConvention.StdCall)]
      public delegate void ProgressCallback(int progress);

      private readonly ILogger _logger;

      private readonly NICDeviceInfo? _nicTaskInput;

      /// <summary>
      /// Blocking native entry point; it returns a pointer to a UTF-16 JSON string that
      /// ExecuteAsync reads with PtrToStringUni.
      /// </summary>
      [DllImport("ZenmeRio.dll", EntryPoint = "NativeIRQTestFunc", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
      public static extern IntPtr NativeIRQTestFunc(
         int driveIndexNumber,
         ProgressCallback nicProgCallback,
         IntPtr cancelFlag);

      /// <summary>
      /// Rejects a null logger or device info, so _nicTaskInput is non-null for the life of the
      /// task despite its nullable type.
      /// </summary>
      public NativeIRQTask(ILogger logger, NICDeviceInfo nicTaskInput)
      {
         _logger = logger ?? throw new ArgumentNullException(nameof(logger));

         _nicTaskInput = nicTaskInput
            ?? throw new ArgumentNullException(nameof(nicTaskInput));
      }

      /// <summary>
      /// Always reports the wired metadata, whereas ExecuteAsync chooses wired or wireless metadata
      /// for the response from the device Type.
      /// </summary>
      public ITaskMetaData MetaData { get => new NICWiredIRQTaskMetaData(); }

      /// <summary>
      /// Executes the NIC IRQ Test.
      /// </summary>
      public async Task<IRQTaskResponse> ExecuteAsync(
         System.Threading.CancellationToken cancellationToken,
         IProgress<int> progress,
         object Empty)
      {
         _logger.Normal(0, "NICIRQTest - Enter to ExecuteAsync ");

         // Defaults that reach the response if the native call never returns a result; endTime
         // keeps this entry-time value unless the native call completes.
         DateTime startTime = DateTime.UtcNow;
         DateTime endTime = DateTime.UtcNow;
         StatusId taskStatus = StatusId.ExecutionError;
         int returnCode = -1;
         string returnMessage = "Unknown";


         NICResult nicResult = new NICResult();

         var nicDevIndexNumber = _nicTaskInput!.DeviceIndexNumber;

         // Choose response metadata type based on the device type
         ITaskMetaData responseTaskMetaData;
         // Exact match against the enum name; any other Type, including null, gets the wireless
         // metadata.
         if (_nicTaskInput.Type == DeviceType.NICWired.ToString())
         {
            responseTaskMetaData = new NICWiredIRQTaskMetaData();
         }
         else
         {
            responseTaskMetaData = new NICWirelessIRQTaskMetaData();
         }

         _logger.Normal(0, "NICIRQTest - NIC Device IndexNUmber : " + nicDevIndexNumber);

         try
         {
            _logger.Normal(0, "NICIRQTest - NIC IRQ Test started executing ");

            startTime = DateTime.UtcNow;
            _logger.Normal(0, $"NICIRQTest - Start Time of the test : {startTime}");

            // Forwards each native progress value to the caller; a null progress makes the
            // callback do nothing.
            ProgressCallback nicProgCallback = (p) =>
            {
               progress?.Report(p);
            };

            _logger.Normal(0, "NICIRQTest - No issue still progress call back");

            // A normal GCHandle keeps the delegate reachable while native code may still call it,
            // until the finally block frees it.
            var delegateHandle = GCHandle.Alloc(nicProgCallback);

            string nativeTestResult = string.Empty;

            // Pinning boxes a copy of cancelByte, so the local stays 0; the cancel callback and
            // the native code share only the boxed byte at the pinned address.
            byte cancelByte = 0;
            var cancelHandle = GCHandle.Alloc(cancelByte, GCHandleType.Pinned);
            IntPtr cancel = cancelHandle.AddrOfPinnedObject();
            CancellationTokenRegistration registration = default;

            _logger.Normal(0, "NICIRQTest - No issue still memory pined");

            try
            {
               // If the token is already cancelled, Register runs this at once, so the native call
               // starts with the flag already set.
               registration = cancellationToken.Register(() =>
               {
                  Marshal.WriteByte(cancel, 0, 1);
               });

               // Task.Run keeps the blocking native call off the caller's thread; a null returned
               // pointer becomes an empty string.
               nativeTestResult = await Task.Run(() =>
                  Marshal.PtrToStringUni(
                     NativeIRQTestFunc(nicDevIndexNumber, nicProgCallback, cancel)) ?? string.Empty);

               _logger.Normal(0, "NICIRQTest - Test Executed, Result from Native C++ dll : " + nativeTestResult);
            }
            catch (Exception ex)
            {
               _logger.Error(0, "NICIRQTest - Test Execution Failed, not able to run/load native c++ dll  with exception : " + ex.Message);
               // The rethrow reaches the outer catch, which reports code 477995800, after the
               // finally has released both handles.
               throw;
            }
            finally
            {
               // Disposing the registration before freeing the pinned byte stops the cancel
               // callback from writing to released memory; disposing the default value does
               // nothing.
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
            _logger.Normal(0, $"NICIRQTest - End Time of the test : {endTime}");

            try
            {
               // An empty result makes Parse throw, which leads to the parse-error code below.
               using var json = JsonDocument.Parse(nativeTestResult);
               // The code may arrive as a JSON number or a numeric string, so 5 and "5" both give
               // 5, while "abc", any other kind or a missing property gives -1; a number outside
               // int range makes GetInt32 throw into the parse catch.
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

               _logger.Normal(0, "NICIRQTest - Test Result/Return Code : " + returnCode);
               // A JSON null message becomes empty; a non-string value makes GetString throw into
               // the parse catch.
               returnMessage = (json.RootElement.TryGetProperty("returnMessage", out var retMsgElem) ? retMsgElem.GetString() : string.Empty) ?? string.Empty;


               // A missing or null state becomes UNKNOWN, which matches no state name tested
               // below.
               string executionState = (json.RootElement.TryGetProperty("state", out var stateElem) ? stateElem.GetString() : "UNKNOWN") ?? "UNKNOWN";

               // Both default to 0 when absent, but a present non-numeric value throws into the
               // parse catch.
               int progressValue = (json.RootElement.TryGetProperty("progress", out var progressElem) ? progressElem.GetInt32() : 0);
               int irqNumber = (json.RootElement.TryGetProperty("IRQNumber", out var irqElem) ? irqElem.GetInt32() : 0);

               // This state test is case-sensitive, unlike the comparisons below, so a state
               // differing from Completed only in letter case, with another code, is not a success
               // and falls through to ExecutionError.
               bool success = (returnCode == 277995713 || executionState == ExcecutionState.Completed.ToString());

               nicResult = new NICResult()
               {
                  Success = success,
                  Message = returnMessage,
                  ReturnCode = returnCode,
                  State = executionState,
                  Progress = progressValue
               };

               nicResult.NICTestData.IRQNumber = irqNumber;

               _logger.Normal(0, "NICIRQTest - Storage Result : " + JsonSerializer.Serialize(nicResult));


               // Order decides overlaps: for example, state Cancelled with code 5 gives TimedOut,
               // while state Cancelled with code 477995800 gives Cancelled, because that check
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
               // Start and end times are kept, but any partial result is replaced by a failed one
               // with zero progress.
               _logger.Error(0, "NICIRQTest - Error to parsing NIC IRQ Result JSON: " + ex.Message + " \n Native Test result is : " + nativeTestResult);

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
            _logger.Error(0, "NICIRQTest - Error to Start the NIC IRQ Test: " + ex.Message);

            // Reached when the native call fails, or for failures such as pinning or
            // registration.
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
         // The device index and DUID come from the construction-time device info; the
         // null-forgiving DUID means a null value is passed on unchecked.
         return new IRQTaskResponse(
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
