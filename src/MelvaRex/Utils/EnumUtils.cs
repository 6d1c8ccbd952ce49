/*
 * Enum helpers: read an attribute attached to a member, parse names with or without a fallback
 * value, and step through members by their position with wrap-around.
 */
using System;
using System.Linq;
using MelvaRex.Utils.Debug;

namespace MelvaRex.Utils
{
    public static class EnumExtensions
    {
        public static TAttribute GetAttribute<TAttribute>(this Enum value)
            where TAttribute : Attribute
        {
            var type = value.GetType();
            var name = Enum.GetName(type, value);
            // The value must be a named member, since Enum.GetName yields null otherwise;
            // SingleOrDefault returns null when the attribute is absent and throws if it appears
            // more than once.
            return type.GetField(name)
                .GetCustomAttributes(false)
                .OfType<TAttribute>()
                .SingleOrDefault();
        }
    }

    public static class EnumUtils
    {
        public static T Parse<T>(string str)
        {
            // Enum.Parse is case-sensitive here and throws on null or an unknown name.
            return (T) Enum.Parse(typeof(T), str);
        }

        public static T Parse<T>(string str, T defaultValue)
        {
            var oValue = defaultValue;
            try
            {
                // Any parse failure, including a null string, is logged and the default value is
                // returned.
                oValue = (T) Enum.Parse(typeof(T), str);
            }
            catch (Exception e)
            {
                DebugUtils.LogWarning("Failed to parse enum type " + typeof(T).Name + " from string \"" + str + "\"! Using default value " + defaultValue  + "\n"+e);                
            }

            return oValue;
        }

        public static T NextValue<T>(int index)
        {
            // Wraps past the last member; e.g. with three members, index 2 becomes 3, which
            // exceeds 2, so member 0 is returned.
            index++;
            int length = Length<T>();
            if (index > length - 1)
            {
                index = 0;
            }

            return GetValue<T>(index);
        }

        public static T GetValue<T>(int index)
        {
            // The index is a position in the array from Enum.GetValues, not the member's numeric
            // value.
            return (T) Enum.GetValues(typeof(T)).GetValue(index);
        }

        public static int Length<T>()
        {
            return Enum.GetNames(typeof(T)).Length;
        }
    }
}
