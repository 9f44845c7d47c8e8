/*
 * A function made by the Cal statement "function [name](a,b) {body}". P holds the parts as
 * written: "function", the parameter list with its parentheses, and the body with its braces.
 * Invoke runs the body in a new scope Obj that holds the arguments under the parameter names and
 * reads other names through to the caller's context.
 */
using System.Collections.Generic;

namespace Calnodex
{
    public class Funcment
    {
        public List<string> P = new List<string>();

        /// <summary>
        /// Binds args to the names in P[1] in order (missing arguments stay unset, extra ones are
        /// dropped) and runs the body of P[2] with Cal.RunDemo. self, when it is an Obj, is the
        /// scope the body reads through to; otherwise F.Current is.
        /// </summary>
        public object Invoke(object self, object[] args)
        {
            Obj scope = new Obj("function");
            Obj outer = self as Obj;
            if (outer == null)
            {
                outer = F.Current as Obj;
            }
            if (outer != null)
            {
                scope.Parent = outer;
                scope.Inherit = outer;
                scope.InheritGet = true;
                scope.InheritSet = false;
            }
            string[] names = GetParameterNames();
            if (args != null)
            {
                for (int i = 0; i < args.Length && i < names.Length; i++)
                {
                    scope.SetValue(names[i], args[i]);
                }
            }
            if (P.Count < 3)
            {
                return null;
            }
            string body = P[2].Trim();
            if (body.Length >= 2 && body[0] == '{' && body[body.Length - 1] == '}')
            {
                body = body.Substring(1, body.Length - 2).Trim();
            }
            if (body.Length == 0)
            {
                return null;
            }
            return Cal.RunDemo(body, scope);
        }

        private string[] GetParameterNames()
        {
            List<string> names = new List<string>();
            if (P.Count < 2)
            {
                return names.ToArray();
            }
            string list = P[1].Trim();
            if (list.Length >= 2 && list[0] == '(' && list[list.Length - 1] == ')')
            {
                list = list.Substring(1, list.Length - 2);
            }
            string[] parts = list.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                string name = parts[i].Trim();
                if (name.Length > 0)
                {
                    names.Add(name);
                }
            }
            return names.ToArray();
        }
    }
}
