namespace Calnodex
{
    /// <summary>
    /// A named log kept by Cache.GetLog, one for each name.
    /// </summary>
    public class Tlog
    {
        public string Name;

        public Tlog(string name)
        {
            Name = name;
        }
    }
}
