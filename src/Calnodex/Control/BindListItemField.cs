/*
 * Binds one field of a list item to a value: Source.Target must be a List<object>, Source.Index
 * selects the item, and Name selects the field of an Obj item.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using Calnodex;

namespace Calnodex.Control
{
    public class BindListItemField : Bind
    {
        public BindListItemField(DataSource source, string name)
        {
            Source = source;
            Name = name;
        }

        /// <summary>
        /// Returns null when the index is out of range or the item is not an Obj; SetValue does
        /// nothing in those cases.
        /// </summary>
        public override object GetValue()
        {
            List<object> cv = (List<object>)(Source.Target);
            if (Source.Index >= 0 && Source.Index < cv.Count)
            {
                object p = cv[Source.Index];
                if (p is Obj)
                {
                    return ((Obj)p).GetValue(Name);
                }
            }
            return null;
        }

        public override void SetValue(object value)
        {
            List<object> cv = (List<object>)(Source.Target);
            if (Source.Index >= 0 && Source.Index < cv.Count)
            {
                object p = cv[Source.Index];
                if (p is Obj)
                {
                    ((Obj)p).SetValue(Name, value);
                }
            }
        }
    }

}
