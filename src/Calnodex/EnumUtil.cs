/*
 * Maps enum values to the text of their Description attribute, and maps such text back to enum
 * values. GetDescription falls back to the member name when a value has no description. Parse
 * first compares against each value's description and then falls back to parsing member names.
 */
using System;
using System.Reflection;
using System.ComponentModel;

namespace Calnodex
{
    internal sealed class EnumUtil
    {
        private EnumUtil()
        {
        }

        // enum description
        internal static string GetDescription(Enum value)
        {
            // Reflects on the public static field whose name equals the value's ToString text.
            FieldInfo fi = value.GetType().GetField(value.ToString());

            DescriptionAttribute[] attributes =
              (DescriptionAttribute[])fi.GetCustomAttributes(
                typeof(DescriptionAttribute), false);

            if (attributes.Length > 0)
                return attributes[0].Description;
            else
                return value.ToString();
        }

        // Parse description to an enum value
        internal static object Parse(Type enumType, string stringRepresentation)
        {
            return Parse(enumType, stringRepresentation, false);
        }

        internal static object Parse(Type enumType,
          string stringRepresentation, bool ignoreCase)
        {
            // Both sides are lowercased, so matching is case-insensitive, and the first value in
            // GetValues order wins when descriptions repeat.
            if (ignoreCase)
                stringRepresentation = stringRepresentation.ToLower();

            foreach (Enum enumVal in Enum.GetValues(enumType))
            {
                string description = GetDescription(enumVal);
                if (ignoreCase)
                    description = description.ToLower();
                if (description == stringRepresentation)
                {
                    return enumVal;
                }
            }
            // If no description matched, the text is treated as a member name, and Enum.Parse
            // throws for names it does not know.
            return Enum.Parse(enumType, stringRepresentation, ignoreCase);
        }
    }
}
