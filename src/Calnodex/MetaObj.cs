using System.Collections.Generic;

namespace Calnodex
{
    /// <summary>
    /// What Meta.Load finds out about one field of a list: its name, its distinct values and its
    /// kind ("number", "date", or "" for text).
    /// </summary>
    public class MetaObj
    {
        public string Name = "";
        public Meta Parent;
        public List<object> Distinct = new List<object>();
        public string Type = "";

        public override string ToString()
        {
            return Name + " : " + (Type == "" ? "text" : Type) + " distinct = " + Distinct.Count;
        }
    }
}
