namespace Calnodex.F0
{
    /// <summary>
    /// One piece of a page template cut by F1.ToBstring: plain text (Type 0, Mode ""), an
    /// expression whose value is written (Type 1, or Type 2 for a quoted value), or a directive
    /// such as authen, role, include or run (Mode set, Content its argument).
    /// </summary>
    public class Bstring
    {
        public string Content = "";
        public string Mode = "";
        public int Type = 0;
    }
}
