/*
 * Holds the fields decoded from a diagnostic ID: serial number, diagnostics version and type,
 * failure code, a test date split into year, month and day, and a checksum that both constructors
 * set to 0.
 */
using Newtonsoft.Json;


namespace CDXCore.Interfaces
{
    public struct DiagnosticIDDecodedInformation
    {
        public string SerialNumberString;
        public string DiagsVersion;
        public int FailureCode;
        public int TDYear;
        public int TDMonth;
        public int TDDay;
        public int Checksum;
        public int DiagsType;

        public DiagnosticIDDecodedInformation(string serialNumberString, string diagsVersion,
            int failureCode, int tDYear, int tDMonth, int tDDay, int diagsType)
        {
            SerialNumberString = serialNumberString;
            FailureCode = failureCode;
            DiagsVersion = diagsVersion;
            TDYear = tDYear;
            TDMonth = tDMonth;
            TDDay = tDDay;
            Checksum = 0;
            DiagsType = diagsType;
        }
        public DiagnosticIDDecodedInformation(string serialNumberString, string diagsVersion,
            byte passTestType, int PassTestID, int tDYear, int tDMonth, int tDDay, int diagsType)
        {
            SerialNumberString = serialNumberString;
            // Multiplies the test ID by 10, adds the type, and reads the decimal digits of the sum
            // as hex. For example, test ID 12 with type 3 gives 123, which is read as 0x123 = 291.
            FailureCode = Convert.ToInt32(((PassTestID * 10) + passTestType).ToString(), 16);
            DiagsVersion = diagsVersion;
            TDYear = tDYear;
            TDMonth = tDMonth;
            TDDay = tDDay;
            Checksum = 0;
            DiagsType = diagsType;
        }
    }
}
