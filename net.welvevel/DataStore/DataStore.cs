namespace net.welvevel.DataStore
{
    /// <summary>
    /// Marks a profile data store; the stores are called through their own classes.
    /// </summary>
    public interface DataStore
    {
    }

    /// <summary>
    /// A store's state, kept by SetDataStoreState and handed back by GetDataStoreState.
    /// </summary>
    public class DataStoreState
    {
    }

    /// <summary>
    /// The record tags written in a .dat file.
    /// </summary>
    public enum DatStore
    {
        Data = 0,
        TotalUses = 1,
        CheckSum = 2,
        HdSerial = 3,
        CpuId = 4,
        MacAddress = 5,
        SanityCheck = 6,
        DatVersion = 7,
        FileCheck = 8,
        Username = 17,
        Domain = 22
    }
}
