namespace net.welvevel.DataStore
{
    /// <summary>
    /// The values a data store writes and reads back for one user.
    /// </summary>
    public class Profile
    {
        private char[] data = new char[0];
        private int totalUses;
        private int checkSum;
        private int[] checkSumArray = new int[0];
        private string hdId = "";
        private string cpuId = "";
        private string macId = "";
        private string username = "";
        private string domain = "";
        private string pinNbr = "";
        private string usbSerialNumber = "";
        private int sanityCheck;
        private int datVersion;
        private int fileCheck;
        private int dateWritten;

        public char[] GetData() { return data; }
        public void SetData(char[] val) { data = val; }
        public int GetTotalUses() { return totalUses; }
        public void SetTotalUses(int val) { totalUses = val; }
        public int GetCheckSum() { return checkSum; }
        public void SetCheckSum(int val) { checkSum = val; }
        public void SetCheckSumArray(int[] val) { checkSumArray = val; }
        public void SetCheckSumArrayIndex(int index, int val) { checkSumArray[index] = val; }
        public string GetHdId() { return hdId; }
        public void SetHdId(string val) { hdId = val; }
        public string GetCpuId() { return cpuId; }
        public void SetCpuId(string val) { cpuId = val; }
        public string GetMacId() { return macId; }
        public void SetMacId(string val) { macId = val; }
        public string GetUsername() { return username; }
        public void SetUsername(string val) { username = val; }
        public string GetDomain() { return domain; }
        public void SetDomain(string val) { domain = val; }
        public string GetPinNbr() { return pinNbr; }
        public void SetPinNbr(string val) { pinNbr = val; }
        public string GetUsbSerialNumber() { return usbSerialNumber; }
        public void SetUsbSerialNumber(string val) { usbSerialNumber = val; }
        public int GetSanityCheck() { return sanityCheck; }
        public void SetSanityCheck(int val) { sanityCheck = val; }
        public int GetDatVersion() { return datVersion; }
        public void SetDatVersion(int val) { datVersion = val; }
        public int GetFileCheck() { return fileCheck; }
        public void SetFileCheck(int val) { fileCheck = val; }
        public int GetDateWritten() { return dateWritten; }
        public void SetDateWritten(int val) { dateWritten = val; }
    }
}
