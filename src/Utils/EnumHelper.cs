/*
 * Extension that returns the DescriptionAttribute text of an enum value, or an empty string for
 * non-enum values, undefined values or members without the attribute.
 */
using System;
using System.Globalization;
using System.ComponentModel;

namespace RfidStation.Utils
{
    public static class EnumHelper
    {
       
        public static string GetDescription<T>(this T e) where T : IConvertible
        {
            string description = "";
            if (e is Enum)
            {
                var type = e.GetType();
                // Each defined value is unboxed to int, which throws for enums whose underlying
                // type is not int; the first value equal to the argument's int value decides.
                foreach (int val in Enum.GetValues(type))
                {
                    if (val == e.ToInt32(CultureInfo.InvariantCulture))
                    {
                        var memInfo = type.GetMember(type.GetEnumName(val));
                        var descriptionAttributes = memInfo[0].GetCustomAttributes(typeof(DescriptionAttribute), false);
                        if (descriptionAttributes.Length == 0)
                        {
                            break;
                        }

                        description = ((DescriptionAttribute)descriptionAttributes[0]).Description;
                       
                        break;
                    }
                }
            }
            return description;
        }
    }
}
