/*
 * Wraps an arbitrary Target object as an Obj, and defines a rule object whose settings are parsed
 * into token lists. ObjWrap reads and writes the Target's public properties by reflection, using
 * Field as a cache in which 0 marks a known but unread property; Load fills in those placeholders.
 * ObjCheck stores every setting in its base and also parses the check, lock, exp and stm texts
 * through Fi.Parser. Checking, CheckLocking, Expression and Run then evaluate those parsed lists
 * against a given object.
 */
using System.Collections.Generic;
using System.Reflection;
using Calnodex.Code;

namespace Calnodex
{
    public class ObjWrap:Obj
    {
        public object Target;

        /// <summary>
        /// Loaded All Def Name into this object
        /// </summary>
        public void Load()
        {
            System.Type t = Target.GetType();
            PropertyInfo[] a = t.GetProperties();

            //Load All Properties
            Field.Clear();
            foreach (PropertyInfo ai in a)
            {
                // Each readable property gets 0 as a placeholder, which GetValue treats as not yet
                // cached.
                if (ai.CanRead)
                {
                    Field.SetValue(ai.Name, 0);
                }
            }
        }

        public override object GetValue(string name)
        {
            if (Target != null)
            {
                // A non-zero cached value is returned instead of the live property; the 0
                // placeholder falls through to reflection.
                if (Field.ContainsKey(name) && !Field.GetValue(name).Equals(0))
                    return Field.GetValue(name);

                System.Type rt = Target.GetType();
                PropertyInfo at = rt.GetProperty(name);

                if (at != null)
                {
                    try
                    {
                        return at.GetValue(Target, null);
                    }
                    catch (System.Exception e)
                    {
                        // When a getter throws, its message is returned and only the placeholder is
                        // kept, so later reads call the getter again.
                        Field.SetValue(at.Name, 0); 
                        return e.Message;
                    }
                }
            }

            return null;
        }

        public override void SetValue(string name, object value)
        {
            if (Target != null)
            {

                System.Type rt = Target.GetType();
                PropertyInfo at = rt.GetProperty(name);
                if (at != null)
                {
                    // A string aimed at a non-string property is converted first, so "42" into an
                    // int property becomes 42. A failed conversion or set is swallowed.
                    if (value is string && at.PropertyType.Name!="String")//ต้องการใส่ string ให้เป็น ชนิดข้อมูลจริง
                    {
                        try
                        {
                            at.SetValue(Target, System.Convert.ChangeType(value, at.PropertyType), null);
                        }
                        catch
                        {
                            
                        }
                    }
                    else
                    {
                        // Any other value is assigned only when the property has a setter.
                        if(at.CanWrite)
                            at.SetValue(Target, value, null);
                    }
                }
            }
        }
    }

    public class ObjCheck:Obj
    {
        /// <summary>
        ///Check
        /// </summary>
        public List<Tiken> Check;

        /// <summary>
        ///Lock
        /// </summary>
        public List<Tiken> Lock;

        /// <summary>
        /// Require
        /// </summary>
        public bool Require;
        
        /// <summary>
        ///Exp
        /// </summary>
        public List<Tiken> Exp;

        /// <summary>
        ///Statements
        /// </summary>
        public List<List<Tiken>> Stm;

        /// <summary>
        ///List of View
        /// </summary>
        public List<string> View;

        /// <summary>
        ///List of Edit
        /// </summary>
        public List<string> Edit;

        
        public override void SetValue(string name, object value)
        {
            // The raw value is stored in the base first. The lower-cased name then decides which
            // parsed field also changes; names not listed here are only stored.
            base.SetValue(name, value);
            string n = name.ToLower();
            switch(n)
            {
                case "check":
                    if (value != null && value.ToString().Length > 0)
                    {
                        // Only the first token list from Fi.Parser is kept for check, lock and
                        // exp, while stm keeps all of them as statements.
                        Check = Fi.Parser(value.ToString())[0];
                    }
                    else
                        Check = null;
                    break;
                case "lock":
                    if (value != null && value.ToString().Length > 0)
                    {
                        Lock = Fi.Parser(value.ToString())[0];
                    }
                    else
                        Lock = null;
                    break;
                case "exp":
                    if (value != null && value.ToString().Length > 0)
                    {
                        Exp = Fi.Parser(value.ToString())[0];
                    }
                    else
                        Exp = null;
                    break;
                case "stm":
                    if (value != null && value.ToString().Length > 0)
                    {
                        Stm = Fi.Parser(value.ToString());
                    }
                    else
                        Stm = null;
                    break;
                // Require is true only for a value equal to boolean true, so the string "true"
                // leaves it false.
                case "require":Require=value!=null&&value.Equals(true);break;
                case "view":
                    if (value != null && value.ToString().Length > 0)
                    {
                        if (View == null)
                            View = new List<string>();
                        // View and Edit append rather than replace, so repeated sets accumulate.
                        // Splitting on semicolon, comma and space turns "a, b" into "a" and "b",
                        // dropping empty entries. An empty value resets the list to null.
                        View.AddRange(
                                value.ToString().Split(new char[] { ';', ',', ' ' }, System.StringSplitOptions.RemoveEmptyEntries)
                            );
                    }
                    else
                        View = null;
                    break;
                case "edit":
                    if (value != null && value.ToString().Length > 0)
                    {
                        if (Edit == null)
                            Edit = new List<string>();
                        Edit.AddRange(
                                value.ToString().Split(new char[] { ';', ',', ' ' }, System.StringSplitOptions.RemoveEmptyEntries)
                            );
                    }
                    else
                        Edit= null;
                    break;
            }
        }


        /// <summary>
        /// Run Check
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public bool Checking(object obj)
        {
            // A missing Check gives false; otherwise the result must equal boolean true.
            // CheckLocking follows the same rule for Lock.
            return Check!=null&&Fi.Run(Check,obj).Equals(true);
        }
        /// <summary>
        /// RunLock
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public bool CheckLocking(object obj)
        {
            return Lock != null && Fi.Run(Lock,obj).Equals(true);
        }
        /// <summary>
        /// RunExp
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public object Expression(object obj)
        {
            // Expression and Run return null when nothing has been parsed.
            return Exp!=null?Fi.Run(Exp,obj):null;
        }

        /// <summary>
        /// Run All Statement
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public object Run(object obj)
        {
            return Stm != null ? Fi.RunAll(Stm, obj) : null;
        }
        
    }


}
