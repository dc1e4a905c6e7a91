namespace ZalraRia.Shepherd.Breeding
{
    /// <summary>
    /// Typed values an instance carries, by key. A missing key reads as "", 0 or false; clearing
    /// writes "" or 0.
    /// </summary>
    public interface IKeyStore
    {
        string GetString(string key);
        int GetInt(string key);
        long GetLong(string key);
        bool GetBool(string key);
        void Set(string key, string value);
        void Set(string key, int value);
        void Set(string key, long value);
        void Set(string key, bool value);
    }
}
