/*
 * Wraps script text and runs it in a new scope whose arguments are named p0, p1 and so on.
 */
using System;

namespace Calnodex
{
    public class Statement
    {
        public string Value = "";
        public Statement(string content)
        {
            Value = content;
        }
        public override string ToString()
        {
            return Value;
        }
        /// <summary>
        /// Parameter o is not used. A null para throws at para.Length. Example: Value "{ p0 + 1 }"
        /// with para [5] sets p0=5, strips the outer braces, trims, and evaluates "p0 + 1". Braces
        /// are stripped only when the length is over 2, so "{}" runs as is.
        /// </summary>
        public object Invoke(object o, object[] para)
        {
            Obj oo = new Obj("function");
            // With InheritGet set and Inherit (and Parent) set to F.Current (when that is an Obj), lookups can
            // reach the caller's scope.
            oo.InheritGet = true;
            if (F.Current != null && F.Current is Obj)
                oo.Inherit = oo.Parent = (Obj)F.Current;
            if (para.Length > 0)
            {
                int i = 0;
                for (i = 0; i < para.Length; i++)
                {
                    oo.SetValue("p" + i, para[i]);
                }
            }
            string exp = Value;
            if (exp.Length > 2 && exp[0] == '{' && exp[exp.Length - 1] == '}')
                exp = exp.Substring(1, exp.Length - 2);
            if (exp.Length > 0)
                return Cal.RunDemo(exp.Trim(), oo);
            return null;
        }
    }
}
