/*
 * Carries a decoded pass ID: test ID and type, agent type, date parts, a description, and a
 * diagnostics version kept in two forms. Whenever the version is set, through the constructor or
 * the DiagsVersion setter, SetDiagVersionArray rewrites it to exactly four dot-separated parts and
 * stores those parts in DiagsVersionArray.
 */
using Newtonsoft.Json;


namespace CDXCore.Interfaces
{
    // AES / DES Pass decode info
    public struct PassIDDecodedInformation
    {
        public int TestID;
        public int TestType;
        private string diagVersion;
        private string[] diagVersionArray;

        // this is a two digit number representing the type of Agent
        // which was used to generate this pass ID
        public string DiagsType;

        public int Year;
        public int Month;
        public int Day;
        public string Description;

        public PassIDDecodedInformation(int year, int month, int day,
            int testID, int testType, string diagsVersion, string diagsType)
        {
            TestID = testID;
            TestType = testType;
            diagVersion = diagsVersion;
            // The array must exist before SetDiagVersionArray writes the parts into it.
            diagVersionArray = new string[4];
            DiagsType = diagsType;
            Year = year;
            Month = month;
            Day = day;
            Description = "";
            SetDiagVersionArray();
        }

        private void SetDiagVersionArray()
        {
            if (diagVersion == string.Empty)
            {
                diagVersion = "1.0.0.0";
            }

            string[] versionParts = diagVersion.Split(new Char[] { '.' });
            string newDiagsVersion = string.Empty;

            for (int i = 0; i < 4; i++)
            {
                if (i < versionParts.Length)
                {
                    diagVersionArray[i] = versionParts[i];
                }
                else
                {
                    diagVersionArray[i] = "0";
                }

                newDiagsVersion += diagVersionArray[i];
                if (i < 3)
                {
                    newDiagsVersion += ".";
                }
            }

            if (newDiagsVersion != string.Empty)
            {
                diagVersion = newDiagsVersion;
            }
        }

        public string DiagsVersion
        {
            get
            {
                return diagVersion;
            }
            set
            {
                diagVersion = value;
                // A fresh array is allocated, so arrays handed out earlier by DiagsVersionArray
                // keep the old parts.
                diagVersionArray = new string[4];
                SetDiagVersionArray();
            }
        }

        public string[] DiagsVersionArray
        {
            // Returns the stored array itself, so writing to it changes the parts without updating
            // DiagsVersion.
            get { return diagVersionArray; }
        }
    }
}
