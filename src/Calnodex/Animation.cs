/*
 * An attribute animation of one element, set up by animation={…} in markup. The option object
 * holds the end values of the attributes to animate plus these settings:
 *   duration  length of one run in milliseconds (default 1000)
 *   delay     wait before the first run in milliseconds
 *   loop      true for endless runs, or a number of runs
 *   alternate true to run backwards on every second run
 *   from      {attr=value …} start values; without it the element's current value is used
 * Example: animation={left=300 fill='#ff0000' duration=800 from={left=0}}.
 * Numbers move linearly, colours blend per channel, other values are set when a run ends.
 * Docu's tick asks GetFrame for the values of the moment and applies them with DOM.Update.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;

namespace Calnodex
{
    public class Animation
    {
        public object Target;
        public bool IsRun { get; set; }
        public bool IsEnd { get; set; }

        private float Duration = 1000f;
        private float Delay;
        private int Runs = 1;
        private bool Alternate;
        private DateTime Begin;
        private readonly List<string> Keys = new List<string>();
        private readonly List<object> EndValues = new List<object>();
        private Obj From;
        private object[] StartValues;

        // Reads the options; keys that are settings are taken out, every other key is animated.
        public void FromObj(Obj option)
        {
            Keys.Clear();
            EndValues.Clear();
            From = null;
            StartValues = null;
            if (option == null)
                return;
            for (int i = 0; i < option.Field.Keys.Count; i++)
            {
                string key = option.Field.Keys[i];
                object value = option.GetValue(key);
                switch (key.ToLower())
                {
                    case "duration":
                        Duration = Math.Max(1f, ToNumber(value, 1000f));
                        break;
                    case "delay":
                        Delay = Math.Max(0f, ToNumber(value, 0f));
                        break;
                    case "loop":
                        if (value is bool)
                            Runs = (bool)value ? 0 : 1;
                        else if (value != null && value.ToString().ToLower() == "true")
                            Runs = 0;
                        else
                            Runs = Math.Max(1, (int)ToNumber(value, 1f));
                        break;
                    case "alternate":
                        Alternate = value != null && (value.Equals(true) || value.ToString().ToLower() == "true");
                        break;
                    case "from":
                        From = value as Obj;
                        break;
                    default:
                        if (key.Length > 0 && value != null)
                        {
                            Keys.Add(key);
                            EndValues.Add(value);
                        }
                        break;
                }
            }
        }

        // Puts the animation on the document's list, where Docu's tick runs it.
        public void Register()
        {
            if (F.F11 == null || F.F11.Doc == null)
                return;
            Begin = DateTime.Now;
            IsEnd = false;
            StartValues = null;
            IsRun = true;
            if (!F.F11.Doc.Animations.Contains(this))
                F.F11.Doc.Animations.Add(this);
        }

        // The attribute values for this moment, or null while the delay runs or nothing is animated.
        public Obj GetFrame()
        {
            if (Keys.Count == 0)
            {
                IsEnd = true;
                return null;
            }
            double elapsed = (DateTime.Now - Begin).TotalMilliseconds - Delay;
            if (elapsed < 0)
                return null;
            if (StartValues == null)
                StartValues = ReadStartValues();
            int run = (int)(elapsed / Duration);
            float t = (float)((elapsed - run * (double)Duration) / Duration);
            bool last = Runs > 0 && run >= Runs;
            if (last)
            {
                run = Runs - 1;
                t = 1f;
                IsEnd = true;
            }
            if (Alternate && run % 2 == 1)
                t = 1f - t;
            Obj frame = new Obj();
            for (int i = 0; i < Keys.Count; i++)
            {
                object v = Between(StartValues[i], EndValues[i], t, IsEnd);
                if (v != null)
                    frame.Set(Keys[i], v);
            }
            return frame;
        }

        private object[] ReadStartValues()
        {
            object[] starts = new object[Keys.Count];
            DOM dom = Target as DOM;
            for (int i = 0; i < Keys.Count; i++)
            {
                object v = null;
                if (From != null)
                    v = From.GetValue(Keys[i]);
                if (v == null && dom != null)
                    v = dom.GetValue(Keys[i]);
                if (v == null && dom != null && dom.Draw != null)
                    v = DrawValue(dom.Draw, Keys[i]);
                starts[i] = v;
            }
            return starts;
        }

        // The laid-out value of an element whose attribute was never given.
        private static object DrawValue(DrObj dr, string key)
        {
            switch (key.ToLower())
            {
                case "left":
                case "x":
                    return dr.XX;
                case "top":
                case "y":
                    return dr.YY;
                case "width":
                    return dr.Width;
                case "height":
                    return dr.Height;
                default:
                    return null;
            }
        }

        private static object Between(object start, object end, float t, bool atEnd)
        {
            float e;
            if (IsNumber(end, out e))
            {
                float s;
                if (!IsNumber(start, out s))
                    s = 0f;
                return s + (e - s) * t;
            }
            if (IsColor(end))
            {
                Color ce = F.ToColor(end);
                Color cs = IsColor(start) ? F.ToColor(start) : Color.FromArgb(0, ce);
                return "#" + Blend(cs.A, ce.A, t) + Blend(cs.R, ce.R, t) + Blend(cs.G, ce.G, t) + Blend(cs.B, ce.B, t);
            }
            if (t >= 1f || atEnd)
                return t >= 1f ? end : start;
            return null;
        }

        private static string Blend(int a, int b, float t)
        {
            int v = (int)Math.Round(a + (b - a) * t);
            return Math.Max(0, Math.Min(255, v)).ToString("x2");
        }

        private static bool IsNumber(object value, out float number)
        {
            number = 0f;
            if (value == null)
                return false;
            if (value is int || value is float || value is double || value is decimal || value is long || value is short || value is byte)
            {
                number = Convert.ToSingle(value, CultureInfo.InvariantCulture);
                return true;
            }
            if (value is string)
                return float.TryParse(((string)value).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out number);
            return false;
        }

        private static bool IsColor(object value)
        {
            if (value is Color)
                return true;
            string s = value as string;
            if (s == null)
                return false;
            s = s.Trim();
            if (s.StartsWith("#"))
                return true;
            return s.Length > 0 && Color.FromName(s).IsKnownColor;
        }

        private static float ToNumber(object value, float otherwise)
        {
            float n;
            return IsNumber(value, out n) ? n : otherwise;
        }
    }
}
