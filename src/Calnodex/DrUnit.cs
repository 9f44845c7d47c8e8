/*
 * Holds a size as a number plus a kind code, parsed from strings such as "50%", "auto", "first",
 * "last" or a plain number, and resolves it against a reference length. Percentages scale the
 * reference, pixels return the stored number, and the other kinds resolve to zero.
 */
using System;
namespace Calnodex
{
    public class DrUnit
    {
        //0=pixel, 1=%, 2=auto, 3=first 4=last
        public float Value;
        public int Type = 0;

        /// <summary>
        /// Null or empty input resets to pixel 0. A string that is neither a percentage nor a
        /// keyword parses as pixels, and a failed TryParse leaves Value at 0. Example: "12.5%"
        /// gives Type 1 and Value 12.5. The keyword cases return before touching Value, so they
        /// keep the previous number.
        /// </summary>
        public void SetValue(object value)
        {
            if (value == null || value.ToString() == "")
            {
                Value = 0.0f;
                Type = 0;
                return;
            }
            string string_value = "";
            if (value is string)
            {
                string_value = (string)value;
                if (string_value.EndsWith("%"))
                {
                    Type = 1;
                    string_value = string_value.Replace("%", "");
                    Value = 0;
                    float.TryParse(string_value, out Value);
                    return;
                }
                else {
                    switch (string_value)
                    {
                        case "auto":
                            Type = 2;
                            return;
                        case "first":
                            Type = 3;
                            return;
                        case "last":
                            Type = 4;
                            return;
                    }
                }
                Type = 0;
                float.TryParse(string_value, out Value);
                return;
            }

            // Any non-string value is converted by F.ToFloat and treated as pixels.
            Type = 0;
            Value = F.ToFloat(value);
        }

        /// <summary>
        /// Example: Type 1 with Value 25 and by 200 gives 25 * 200 / 100 = 50. Types 2 to 4 fall
        /// through and return 0.
        /// </summary>
        public float GetValue(float by)
        {
            switch (Type)
            {
                case 0:
                    return Value;
                case 1:
                    return Value * by / 100;
            }
            return 0;
        }

        /// <summary>
        /// For any kind except a percentage, Value is overwritten with va and returned while Type
        /// is kept, so an "auto" unit stays Type 2 but now holds va. A percentage keeps its stored
        /// Value and returns its share of by.
        /// </summary>
        public float UpValue(float by, float va)
        {
            if (Type != 1)
            { 
                Value = va;
                return Value;
            }
            else
            {
                return GetValue(by);
            }
        }

    }
}
