/*
 * F1's web members: the field rules of a data file (ObjCheck rows of Cache.Meta: require, check,
 * lock, view, exp) applied by the REST routes, chart data as JSON, the group test of a column
 * text, the folder choice behind Path="?" and the voice text route.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;

namespace Calnodex
{
    public static partial class F1
    {
        /// <summary>
        /// The faults of an item against the field rules, "field: required;" or "field: check;"
        /// for each broken rule; empty when it passes.
        /// </summary>
        public static string ObjCheck(List<ObjCheck> metas, Obj obj)
        {
            StringBuilder sb = new StringBuilder();
            foreach (ObjCheck m in metas)
            {
                object v = obj.GetValue(m.ID);
                if (m.Require && (v == null || v.ToString().Length == 0))
                {
                    sb.Append(m.ID + ": required;");
                }
                else if (m.Check != null && !m.Checking(obj))
                {
                    sb.Append(m.ID + ": check;");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// "field: locked;" for each rule whose lock holds on the item; empty without rules.
        /// </summary>
        public static string ObjCheckLock(List<ObjCheck> metas, Obj obj)
        {
            StringBuilder sb = new StringBuilder();
            if (metas != null)
            {
                foreach (ObjCheck m in metas)
                {
                    if (m.CheckLocking(obj))
                    {
                        sb.Append(m.ID + ": locked;");
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// "field: no view;" for each rule with a view list that does not name the user.
        /// </summary>
        public static string ObjCheckView(List<ObjCheck> metas, Obj obj, string user)
        {
            StringBuilder sb = new StringBuilder();
            foreach (ObjCheck m in metas)
            {
                if (m.View != null && !m.View.Contains(user))
                {
                    sb.Append(m.ID + ": no view;");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// The item with its computed fields: each rule's exp sets its field, then its statements
        /// run on the item.
        /// </summary>
        public static Obj ObjGet(List<ObjCheck> metas, Obj obj)
        {
            foreach (ObjCheck m in metas)
            {
                if (m.Exp != null)
                {
                    obj.SetValue(m.ID, m.Expression(obj));
                }
                m.Run(obj);
            }
            return obj;
        }

        /// <summary>
        /// True when the column text groups rows (holds Sum, Avg, Count, Max, Min or Kind).
        /// </summary>
        public static bool IsGroupKeyword(string columns)
        {
            string c = columns.ToLower();
            foreach (string k in new string[] { "sum(", "avg(", "count(", "max(", "min(", "kind(" })
            {
                if (c.Contains(k))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Chart data: {"labels":[...],"datasets":[{"label":value,"data":[...]}]}.
        /// </summary>
        public static string ToJSONChartData(Objs list, string label, string value)
        {
            return ToJSONChartDatas(list, label, new string[] { value });
        }

        /// <summary>
        /// Chart data with a data set for each value field.
        /// </summary>
        public static string ToJSONChartDatas(Objs list, string label, string[] values)
        {
            List<object> labels = new List<object>();
            foreach (Obj o in list)
            {
                labels.Add(F.ToViewString(F.IfNull(o.GetValue(label), "")));
            }
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"labels\":" + F.ToJSONArray(labels.ToArray()) + ",\"datasets\":[");
            for (int i = 0; i < values.Length; i++)
            {
                List<object> data = new List<object>();
                foreach (Obj o in list)
                {
                    data.Add(F.IfNull(o.GetValue(values[i].Trim()), 0));
                }
                sb.Append((i > 0 ? "," : "") + "{\"label\":" + F.ToJSON(values[i].Trim()) + ",\"data\":" + F.ToJSON(data) + "}");
            }
            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>
        /// Asks for a folder (a folder dialog starting at the path) and puts the choice in path;
        /// a cancelled dialog leaves it.
        /// </summary>
        public static void SetPath(ref string path)
        {
            using (FolderBrowserDialog d = new FolderBrowserDialog())
            {
                d.SelectedPath = path;
                if (d.ShowDialog() == DialogResult.OK)
                {
                    path = d.SelectedPath;
                }
            }
        }

        /// <summary>
        /// Runs a text said to the page (the voice route) through the voice commands
        /// (Audio.VoiceCommand.Run) and gives their answer. VoiceCommand belongs to the sound
        /// part; it is found by name, so this answers "Voice commands are not built" while that
        /// class is out of the build.
        /// </summary>
        public static string VoiceRecieve(string content)
        {
            Type t = typeof(F1).Assembly.GetType("Calnodex.Audio.VoiceCommand");
            if (t == null)
            {
                return "Voice commands are not built";
            }
            object vc = Activator.CreateInstance(t);
            return (string)t.GetMethod("Run", new Type[] { typeof(string) }).Invoke(vc, new object[] { content ?? "" });
        }
    }
}
