/*
 * Binds to one element of a List<object>, chosen by the data source's Index; an index outside the
 * list reads as null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Calnodex.Control
{
    public class BindListItem: Bind
    {
        public BindListItem(DataSource source)
        {
            Source = source;
        }


        public override object GetValue()
        {
            // Target must be a List<object>, otherwise the cast throws.
            List<object> objs = (List<object>)Source.Target;
            if ((Source.Index >= 0) && (Source.Index < objs.Count))
            {
                return objs[Source.Index];
            }
            else return null;
        }

        public override void SetValue(object value)
        {
            List<object> objs = (List<object>)Source.Target;
            // An out-of-range index makes the write do nothing; the list never grows.
            if ((Source.Index >= 0) && (Source.Index < objs.Count))
            {
                objs[Source.Index] = value;
            }

        }
    }
}
