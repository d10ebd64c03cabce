/*
 * Maps raw return codes to localized ReturnCode objects. MapReturnCode passes the code to
 * GetTranslation, which picks a message key from the code's pattern, fetches that JSON message
 * from the translation manager and deserializes it. It then rewrites the message's Code into a
 * nine-character code that starts with a severity digit and "08". Initialize sets the translation
 * manager's resource name before the first lookup or prefix query. When a message is missing or
 * malformed, or yields no usable code, the mapper falls back to fixed generic messages.
 */
using CDXCore.Interfaces;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace CDXCore.BaseClasses
{
    public class CDXResourceMapper : IReturnCodeMapper
    {
        /// <summary>
        /// Set only after the resource name is assigned without error, so a failed attempt is
        /// retried on the next call.
        /// </summary>
        private bool _isInitialized;
        private readonly ITranslationManager _translationManager;
        string m_localcode = string.Empty;
        private readonly DiagnosticModule _module = DiagnosticModule.Undefined;

        public CDXResourceMapper(ITranslationManager translationManager, DiagnosticModule module)
        {
            _translationManager = translationManager;
            _module = module;
        }

        private void Initialize()
        {
            if (!_isInitialized)
            {

                try
                {
                    _translationManager.LocalizedResource = "IXVEVO.CDX.Utils.MgrTran.Resources.CDX.CDXTRStrings";
                    _isInitialized = true;
                }
                catch (Exception)
                {
                }

            }
        }

        private ReturnCode GetTranslation(string localCode)
        {
            Initialize();
            // Sentinel result with code "-1"; it survives when no message is found and, in the
            // final path, triggers the generic fallback.
            ReturnCode returnCode = new ReturnCode("-1", "", "", "", "", "");
            string translation = string.Empty;

            // Only the first alternative is anchored, so this matches any code starting with 2 or
            // 4 and any code holding six zeros in a row, such as "412345" or "1000000"; all of
            // them get message 000000 with Pass severity, and because this check runs first,
            // "200002" lands here too.
            if (Regex.IsMatch(localCode, @"^(2|4)|0{6}")) 
            {
                translation = _translationManager.GetDisplayMessage("CDXReturnCode_000000");
                if (!string.IsNullOrEmpty(translation))
                {
                    returnCode = GetDeserializeMessage(translation);
                }
                if (returnCode != null)
                {
                    returnCode.Code = BuildBusinessLogicCode(returnCode.Code, ReturnCodeSeverity.Pass);
                }
                return returnCode;
            }
            // These substring checks are unanchored, so a longer code such as "1000002" also
            // matches; code 000002 is shown with message 000005.
            if (Regex.IsMatch(localCode, @"000002")) 
            {
                translation = _translationManager.GetDisplayMessage("CDXReturnCode_000005");
                if (!string.IsNullOrEmpty(translation))
                {
                    returnCode = GetDeserializeMessage(translation);
                }
                if (returnCode != null)
                {
                    returnCode.Code = BuildBusinessLogicCode(returnCode.Code, ReturnCodeSeverity.Warning);
                }
                return returnCode;
            }

            if (Regex.IsMatch(localCode, @"000004")) 
            {
                translation = _translationManager.GetDisplayMessage("CDXReturnCode_000004");
                if (!string.IsNullOrEmpty(translation))
                {
                    returnCode = GetDeserializeMessage(translation);
                }
                if (returnCode != null)
                {
                    returnCode.Code = BuildBusinessLogicCode(returnCode.Code, ReturnCodeSeverity.Warning);
                }
                return returnCode;
            }

            if (Regex.IsMatch(localCode, @"000007")) 
            {
                translation = _translationManager.GetDisplayMessage("CDXReturnCode_000007");
                if (!string.IsNullOrEmpty(translation))
                {
                    returnCode = GetDeserializeMessage(translation);
                }
                if (returnCode != null)
                {
                    returnCode.Code = BuildBusinessLogicCode(returnCode.Code, ReturnCodeSeverity.Warning);
                }
                return returnCode;
            }

            // Any other six-digit code starting with 000 looks up its own message and takes its
            // severity from the message's Severity field, which must parse as an integer.
            if (Regex.IsMatch(localCode, @"^000\d{3}$"))  
            {
                translation = _translationManager.GetDisplayMessage($"CDXReturnCode_{localCode}");
                if (!string.IsNullOrEmpty(translation))
                {
                    returnCode = GetDeserializeMessage(translation);
                }
                if (returnCode != null && !string.IsNullOrEmpty(translation))
                {
                    returnCode.Code = BuildBusinessLogicCode(returnCode.Code, (ReturnCodeSeverity)int.Parse(returnCode.Severity));
                }
                return returnCode;
            }

            // Longer codes keep only their last six characters, e.g. "1230456789" becomes
            // "456789"; shorter codes are used as they are.
            if (localCode.Length > 6)
            {
                localCode = localCode.Substring(localCode.Length - 6);
            }

            // The remaining code must parse as an integer, or int.Parse throws; a negative value
            // such as "-12345" goes straight to message 000004.
            if (int.Parse(localCode) < 0)
            {
                translation = _translationManager.GetDisplayMessage("CDXReturnCode_000004");
            }
            else
            {
                // Non-negative codes look up a key prefixed with the module name, so the same code
                // can carry a different message in each module.
                translation = _translationManager.GetDisplayMessage($"{_module}_CDXReturnCode_{localCode}");
            }

            if (!string.IsNullOrEmpty(translation))
            {
                returnCode = GetDeserializeMessage(translation);
            }
            if (returnCode != null && !string.IsNullOrEmpty(translation))
            {
                returnCode.Code = BuildBusinessLogicCode(returnCode.Code, (ReturnCodeSeverity)int.Parse(returnCode.Severity));
            }

            // Codes with no usable message fall back to message 000004, its code rebuilt with
            // Warning severity.
            if (returnCode == null || returnCode.Code.Length == 0 || returnCode.Code == "-1")
            {
                translation = _translationManager.GetDisplayMessage("CDXReturnCode_000004"); 

                returnCode = GetDeserializeMessage(translation);
                returnCode.Code = BuildBusinessLogicCode(returnCode.Code, ReturnCodeSeverity.Warning);
            }

            return returnCode;
        }
        private ReturnCode GetDeserializeMessage(string message)
        {
            ReturnCode returnCode = new ReturnCode("-1", "", "", "", "", "");
            if (!string.IsNullOrEmpty(message))
            {
                try
                {
                    // JsonConvert returns null for a literal null message, which is why
                    // GetTranslation checks returnCode for null.
                    returnCode = JsonConvert.DeserializeObject<ReturnCode>(message);
                }
                catch
                {
                    // Malformed JSON is replaced by generic message 000016; an error in that
                    // second parse propagates to the caller.
                    returnCode = JsonConvert.DeserializeObject<ReturnCode>(_translationManager.GetDisplayMessage("CDXReturnCode_000016"));
                }
            }
            return returnCode;
        }

        private string BuildBusinessLogicCode(string code, ReturnCodeSeverity severity)
        {
            // Example: a severity whose value is 2 and a code "000123" give "208000123"; only a
            // one-digit severity with a six-character code reaches nine characters, and anything
            // else yields an empty string, which the last path of GetTranslation treats as no
            // usable code.
            string finalcode = ((int)severity).ToString() + "08" + code;
            if (finalcode.Length != 9)
            {
                return string.Empty;
            }
            return finalcode;
        }

        public IDictionary<string, string> GetAllStringsThatContainPrefix(string prefix)
        {
            Initialize();
            IDictionary<string, string> dictionary = _translationManager.GetMessagesThatContainPrefix(prefix);
            // Falls back to the default messages only when the localized set is empty.
            if (dictionary.Count == 0)
                dictionary = _translationManager.GetDefaultMessagesThatContainPrefix(prefix);
            return dictionary;
        }

        public ReturnCode MapReturnCode(string returnCode)
        {
            return GetTranslation(returnCode);
        }
    }
}
