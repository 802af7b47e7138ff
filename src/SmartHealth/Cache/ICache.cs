namespace IXVEVO.SmartHealth.Cache
{
    /// <summary>
    /// A store of values that outlives the process.
    /// </summary>
    public interface ICache
    {
        void WriteToCache(object data);

        string ReadFromCache(object data);

        void ClearCache();
    }
}
