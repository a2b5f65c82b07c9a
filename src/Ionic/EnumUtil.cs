/*
 * Maps enum values to display text and back, using the DescriptionAttribute on each enum field.
 * GetDescription reads the attribute through reflection and falls back to the value's name. Parse
 * compares the input against each value's description first, and only then falls back to
 * Enum.Parse.
 */
namespace Ionic
{
    using System;
    using System.Reflection;

    internal sealed class EnumUtil
    {
        private EnumUtil()
        {
        }

        internal static string GetDescription(System.Enum value)
        {
            // Looks up the enum field whose name matches ToString(), because attributes sit on the
            // field and not on the value.
            FieldInfo fi = value.GetType().GetField(value.ToString());
            System.ComponentModel.DescriptionAttribute[] attributes =
                       (System.ComponentModel.DescriptionAttribute[])
                         fi.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false);
            if ((attributes != null) && (attributes.Length > 0))
                return attributes[0].Description;
            else
                return value.ToString();
        }

        internal static object Parse(Type enumType, string stringRepresentation)
        {
            return Parse(enumType, stringRepresentation, false);
        }

        internal static object Parse(Type enumType, string stringRepresentation, bool ignoreCase)
        {
            // Both sides are lowercased, so that a case-insensitive match also applies to
            // descriptions.
            if (ignoreCase)
                stringRepresentation = stringRepresentation.ToLower();

            // Values are tried in GetValues order, so when descriptions are duplicated the first
            // matching value wins.
            foreach (System.Enum val in System.Enum.GetValues(enumType))
            {
                string description = GetDescription(val);
                if (ignoreCase)
                    description = description.ToLower();
                if (description == stringRepresentation)
                    return val;
            }
            // If no description matched, Enum.Parse tries names and numeric strings, and throws
            // ArgumentException if nothing matches.
            return System.Enum.Parse(enumType, stringRepresentation, ignoreCase);
        }

    }

}
