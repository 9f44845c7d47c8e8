/*
 * Wraps a value together with a one-character type tag and resolves it in one of two ways.
 * GetValue returns a live collection for the tag, such as the global variable table, the local
 * table or an Obj's children. ToStrings returns an array of names for the tag, such as keys,
 * reflected members, user data keys or root file and folder names. ToString joins those names into
 * one string. Both methods switch on Type, and when Obj children are needed they load them first
 * if _Childs is null.
 */
using System;
using System.Windows.Forms;
using System.Management;

namespace Calnodex
{
	/// <summary>
    /// #>variable
    /// $>Local variable
    /// [>rows
    /// .>column ,object child,method
    /// </summary>
	public class Reflector
	{
        /// <summary>
        /// The target being inspected; null selects the global table for the '#', '$' and '@' tags.
        /// </summary>
        public Object Value;
        /// <summary>
        /// A tag from the set listed in the summary; ToStrings also handles '@' and '\\'. Any other
        /// character makes both methods return null.
        /// </summary>
        public char Type;

        public Reflector(Object value, char type)
        {
            this.Value = value;
            this.Type = type;
        }
        
        /// <summary>
        /// For an Obj under '#' or '[', children are loaded on first access when _Childs is null;
        /// otherwise the cached Childs is returned. A non-null '$' value, or a '[' value that is
        /// not an Obj, falls through to null.
        /// </summary>
        public Object GetValue()
        {
            switch (this.Type)
            {
                case '#':
                    {
                        if (this.Value == null)
                        {
                            return F._Var;
                        }
                        else if (this.Value is Calnodex.Obj)
                        {
                            Calnodex.Obj o = (Calnodex.Obj)this.Value;
                            if (o._Childs == null)
                            {
                                return o.LoadChilds();
                            }
                            else
                            {
                                return o.Childs;
                            }
                        }
                        else
                        {
                            // Under '#', any object other than an Obj returns its reflected
                            // members joined into one string, not a collection.
                            return Fef.JoinString(Fef.ReflectAll(Value));
                        }
                    }
                case '$':
                    {
                        if (this.Value == null)
                        {
                            return Calnodex.F.Local;
                        }
                    }
                    break;
                case '[':
                    {
                        if (this.Value is Calnodex.Obj)
                        {
                            Calnodex.Obj o = (Calnodex.Obj)this.Value;
                            if (o._Childs == null)
                            {
                                return o.LoadChilds();
                            }
                            else
                            {
                                return o.Childs;
                            }
                        }
                    }
                    break;
                default:
                    break;

            }
            return null;
        }
        
        /// <summary>
        /// The output depends on Type exactly as ToStrings does, and Fef.JoinString receives null
        /// when ToStrings finds nothing.
        /// </summary>
        public override string ToString()
        {
            return Fef.JoinString (ToStrings());
        }
        /// <summary>
        /// reflector all
        /// </summary>
        /// <returns></returns>
        public String[] ToStrings()
        {
            // ls stays null when no case matches or a guard fails, so callers must handle a null
            // array.
            String[] ls = null;
            Obj tm;
            switch (this.Type)
            {
                case '.':
                {
                    // Obj values use the Obj-specific reflection, and every other value uses
                    // general reflection.
                    if (this.Value is Calnodex.Obj)
                    {
                        ls = Fef.ReflectAllObj(Value);
                    }
                    else
                    {
                        ls = Fef.ReflectAll(Value);
                    }
                    break;
                }
                case '#':
                {
                    if (this.Value == null)
                    {
                        ls = F._Var.Keys.ToArray();
                    }
                    else if (this.Value is Calnodex.Obj)
                    {
                        tm = (Calnodex.Obj)this.Value;
                        // Missing children are loaded first, and an empty key list is rebuilt
                        // through UpdateKey so that a freshly loaded Obj still yields its child
                        // names.
                        if (tm._Childs == null)
                        {
                            tm.LoadChilds();
                        }
                        if (tm.Childs != null)
                        {
                            if (tm.Childs.Key.MyKeys.Count == 0)
                            {
                                tm.Childs.UpdateKey();
                            }
                            ls = tm.Childs.Key.MyKeys.ToArray();
                        }
                    }
                    else if (this.Value is ListDic)
                    {
                        ls = ((ListDic)Value).Keys.ToArray();
                    }
                    else
                    {
                        // A non-null value that is neither an Obj nor a ListDic returns null at
                        // once.
                        return null;
                    }
                    break;
                }
                case '$':
                    if (this.Value == null)
                        ls = F.Local.Keys.ToArray();
                    break;
                case '@':
                    if (this.Value == null)
                        ls = F.UserIO.Data.Key.MyKeys.ToArray();
                    break;
                case '\\':
                    // This case ignores Value and always lists names under the root path.
                    ls = F.GetFileNameAndFolders("\\");
                    break;
            }
            return ls ;
            
            
        }
        


    }
}
