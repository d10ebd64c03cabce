/*
 * Plain value holder for a decoded warranty ID: serial number, failure code, version, a checksum,
 * and two dates split into year, month and day, one under the WSD prefix and one under TD.
 */
using Newtonsoft.Json;


namespace CDXCore.Interfaces
{
    // AES / DES warranty decode info
    public struct WarrantyIDDecodedInformation
    {
        public string SerialNumberString;
        public int FailureCode;
        public int WSDYear;
        public int WSDMonth;
        public int WSDDay;
        public int TDYear;
        public int TDMonth;
        public int TDDay;
        public int Ver;
        public int Checksum;

        public WarrantyIDDecodedInformation(string serialNumberString, int failureCode,
            int wSDYear, int wSDMonth, int wSDDay, int tDYear, int tDMonth, int tDDay, int ver)
        {
            SerialNumberString = serialNumberString;
            FailureCode = failureCode;
            WSDYear = wSDYear;
            WSDMonth = wSDMonth;
            WSDDay = wSDDay;
            TDYear = tDYear;
            TDMonth = tDMonth;
            TDDay = tDDay;
            Ver = ver;
            // Checksum is not a constructor argument and always starts at 0.
            Checksum = 0;
        }
    }
}
