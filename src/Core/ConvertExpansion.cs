/*
 * Converts values between CLR types and database cells. ToDBType maps null to DBNull and enums to
 * their int value. ToType and ToNullType turn a cell back into a target type through GetValue and
 * return the supplied default for null, DBNull or any conversion failure. GetStringType maps full
 * system type names to types, with string as the fallback.
 */
using System;

namespace VODRecorder2.Core
{
    public static class ConvertExpansion
    {
        public static object ToDBType(this object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return DBNull.Value;
            }
            if (value.GetType().IsEnum)
            {
                return (int)value;
            }
            else
            {
                return value;
            }
        }
        /// <summary>
        /// Any exception from GetValue or from the final cast is swallowed;
        /// "abc".ToType&lt;int&gt;(7) returns 7.
        /// </summary>
        public static T ToType<T>(this object value, T defaultValue = default(T))
        {
            if (value == null || value == DBNull.Value)
            {
                return defaultValue;
            }
            try
            {
                var v = GetValue(value, typeof(T));
                return (T)v;
            }
            catch { return defaultValue; }
        }
        /// <summary>
        /// Nullable类型
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static T? ToNullType<T>(this object value, T? defaultValue = null)
            where T : struct
        {
            if (value == null || value == DBNull.Value)
            {
                return defaultValue;
            }
            try
            {
                var v = GetValue(value, typeof(T));
                return (T?)v;
            }
            catch { return defaultValue; }
        }

        /// <summary>
        /// Unrecognized names, including ones not listed, fall through to string.
        /// </summary>
        public static Type GetStringType(this string value)
        {
            switch (value)
            {
                case "System.Int32":
                    return typeof(int);

                case "System.UInt32":
                    return typeof(uint);

                case "System.Int16":
                    return typeof(Int16);

                case "System.Int64":
                    return typeof(Int64);

                case "System.Byte":
                    return typeof(int);

                case "System.Decimal":
                    return typeof(decimal);

                case "System.Double":
                    return typeof(double);

                case "System.Boolean":
                    return typeof(bool);

                case "System.DateTime":
                    return typeof(DateTime);

                case "System.String":
                default:
                    return typeof(string);
            }
        }
        /// <summary>
        /// Dispatch is on the short type name, so any type not listed returns the value unchanged
        /// and relies on the caller's cast.
        /// </summary>
        private static object GetValue(object value, Type type)
        {
            string typeName = type.Name;

            switch (typeName)
            {
                case "Int32":
                    return Convert.ToInt32(value);

                case "UInt32":
                    return Convert.ToUInt32(value);

                case "Int16":
                    return Convert.ToInt16(value);

                case "Int64":
                    return Convert.ToInt64(value);

                case "Byte":
                    return Convert.ToByte(value);

                case "Decimal":
                    return Convert.ToDecimal(value);

                case "Double":
                    return Convert.ToDouble(value);

                case "Boolean":
                    // Convert.ToBoolean accepts "True" or "false" but throws on "1", so the
                    // fallback catches that: "1" or "true" gives true and any other text gives
                    // false.
                    try
                    {
                        return Convert.ToBoolean(value);
                    }
                    catch (Exception e)
                    {
                        var val = value.ToString();
                        return val == "1" || val == "true";
                    }

                case "DateTime":
                    return Convert.ToDateTime(value);

                case "String":
                    return Convert.ToString(value);

                default:
                    return value;
            }
        }
    }
}
