/*
 * A tree node carrying a type pair, text, value, priority and parameter/body text, with nested
 * Parts and Childs lists. Clone copies a node together with those subtrees. ToString renders the
 * tree back to text, wrapping each node according to its Type and then appending Parts followed by
 * Childs.
 */
using System;
using System.Collections.Generic;

namespace Calnodex.Code
{
    public class Tiken
    {
        public TikenType Type;
        public TikenType Type1;
        public string Name = "";
        public string Text = "";
        public object Value = "";
        public int Priority = 0;
        public string Param = "";
        public string Body = "";
        public List<Tiken> Childs;
        public List<Tiken> Parts;
        public bool Dinh = false;
        public bool TextToValue = false;
        public List<Tiken> ParamC;
        public List<List<Tiken>> BodyC;
        public int StartIndex;
        public int EndIndex;
        public Tiken()
        {

        }
        /// <summary>
        /// Only TikenType.Return sets anything: a Token of priority 1 with Type1 Return and text
        /// "return". Any other type leaves every field at its default, Type included.
        /// </summary>
        public Tiken(TikenType type)
        {
            if(type == TikenType.Return)
            {
                Type = TikenType.Token;
                Priority = 1;
                Type1 = TikenType.Return;
                Text = "return";
            }
        }
        /// <summary>
        /// Copies Childs and Parts recursively but assigns Value as it is; Name, ParamC, BodyC,
        /// StartIndex and EndIndex stay at their defaults.
        /// </summary>
        public Tiken Clone()
        {
            Tiken ret = new Tiken();
            ret.Type = Type;
            ret.Type1 = Type1;
            ret.Dinh = Dinh;
            ret.TextToValue = TextToValue;
            ret.Text = Text;
            ret.Value = Value;
            ret.Priority = Priority;
            ret.Param = Param;
            ret.Body = Body;
            if (Childs != null)
            {
                ret.Childs = new List<Tiken>();
                foreach (Tiken child in Childs)
                {
                    ret.Childs.Add(child.Clone());
                }
            }
            if (Parts != null)
            {
                ret.Parts = new List<Tiken>();
                foreach (Tiken child in Parts)
                {
                    ret.Parts.Add(child.Clone());
                }
            }
            return ret;
        }
        /// <summary>
        /// Tron prints inside (), Vuong inside [] and Nhon inside {}; Space prints "_" and String
        /// is quoted without escaping. An "if" Syntax adds Param in parentheses, and a Function
        /// adds Param plus Body when Body is not empty.
        /// </summary>
        public override string ToString()
        {
            string ret = "";
            if(Type == TikenType.Tron)
            {
                ret = "(" + Text + ")";
            }
            else if (Type == TikenType.Vuong)
            {
                ret = "[" + Text + "]";
            }
            else if (Type == TikenType.Nhon)
            {
                ret = "{" + Text + "}";
            }
            else if (Type == TikenType.Space)
            {
                ret = "_";
            }
            else if (Type == TikenType.String)
            {
                ret = '"' + Text + '"';
            }
            else if (Type == TikenType.Syntax)
            {
                if (Text == "if")
                {
                    ret = Text + "(" + Param + ")";
                }
                else
                {
                    ret = Text;
                }
            }
            else if(Type == TikenType.Function)
            {
                if (Body.Length > 0)
                {
                    ret = Text + "(" + Param + "){" + Body + "}";
                }
                else
                {
                    ret = Text + "(" + Param + ")";
                }
            }
            else
            {
                ret = Text;
            }
            if (Parts != null)
            {
                foreach (Tiken child in Parts)
                {
                    ret += child.ToString();
                }
            }
            if (Childs != null)
            {
                foreach (Tiken child in Childs)
                {
                    ret += child.ToString();
                }
            }
            return ret;
        }
    }
}
