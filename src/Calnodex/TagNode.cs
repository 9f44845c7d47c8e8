namespace Calnodex
{
    /// <summary>
    /// One element of a parsed HTML tree, as HtmlA.GetHtmlTableData reads it: Tag is the element
    /// name, Head the attribute text of its opening tag, Body its inner markup, the attributes are
    /// fields and the child elements are Childs.
    /// </summary>
    public class TagNode : Obj
    {
        public string Tag = "";
        public string Head = "";
        public string Body = "";

        /// <summary>
        /// The attribute as a whole number, 0 when it is missing or not a number.
        /// </summary>
        public int GetProNum(string name)
        {
            object value = GetValue(name);
            int n = 0;
            if (value != null)
            {
                int.TryParse(value.ToString().Trim(), out n);
            }
            return n;
        }
    }
}
