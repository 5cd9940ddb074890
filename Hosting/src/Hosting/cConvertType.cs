using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Reflection;
using System.Diagnostics;

namespace Hosting
{
    /// <summary>
    /// Computer science types
    /// </summary>
    /// 
    internal static class cConvertType
    {
        #region Parse value

        /// <summary>
        /// Parse using typeof(T) which includes multiple sort of types
        /// If there is another type to parse, just use Convert or reflection
        /// </summary>
        /// <typeparam name="T">Can be any type as a string</typeparam>
        /// <param name="str">Should be convert to what we need between the type differents</param>
        public static T Value<T>(string str)
        {
            // A string target skips the TryParse lookup, because string has no TryParse method. A
            // null input comes back as null.
            if (typeof(T) == typeof(string))
            {
                return (T)Convert.ChangeType(str, typeof(T));
            }
            else
            {
                Type argType = typeof(T);

                bool isNullable = argType.IsGenericType && argType.GetGenericTypeDefinition().Equals(typeof(Nullable<>));
                // For a nullable target, a null input gives null. Any other input is parsed as the
                // underlying type, so "" for int? still fails below.
                if (isNullable)
                {
                    if (str == null)
                    {
                        return default(T);
                    }
                    // Get the Type for underlying type,
                    // e.g. int? gives int, double? gives double etc
                    var nullableConverter = new NullableConverter(argType);
                    argType = nullableConverter.UnderlyingType;
                }

                // The lookup matches only a static TryParse(string, out X) overload for the
                // resolved type. For example, "42" with int? looks for int.TryParse(string, out
                // int).
                Type[] types = { typeof(String), argType.MakeByRefType() };
                MethodInfo parse = argType.GetMethod("TryParse", types);
                if (parse == null)
                {
                    string message = String.Format(
                                "A methon named 'TryParse' does not exist for the '{0}' Type.",
                                argType.FullName
                                );
                    throw new InvalidOperationException(message);
                }

                // Invoke writes the out parameter back into arguments[1]. The target argument is
                // ignored because the method is static.
                object[] arguments = { str, null };
                var success = (bool)parse.Invoke(typeof(T), arguments);
                if (!success)
                {
                    // A failed parse throws here, so callers get an exception rather than a
                    // default value.
                    throw new InvalidCastException();
                }
                return (T)arguments[1];
            }
        }

        public static bool TryParseEnum<T>(string valueToParse, out T returnValue)
        {
            returnValue = default(T);
            // Enum.IsDefined with a string matches declared names only, and the match is
            // case-sensitive. A numeric string such as "1" is rejected. A non-enum T, or a null
            // input, throws instead of returning false.
            if (Enum.IsDefined(typeof(T), valueToParse))
            {
                var converter = System.ComponentModel.TypeDescriptor.GetConverter(typeof(T));
                returnValue = (T)converter.ConvertFromString(valueToParse);
                return true;
            }
            return false;
        }
        #endregion
        #region Parse Numerics

        /// <summary>
        /// Because of this attribute, calls to this method are dropped in builds without DEBUG.
        /// </summary>
        [Conditional("DEBUG")]
        public static void CheckBoundaries<L>(int nKeyCount)
        {
            try
            {
                L element = (L)Enum.GetValues(typeof(L)).GetValue(0);
                Type t = element.GetType();

                // Make a note of the numeric value
                if (element is Enum)
                {
                    int nLowestIndex = Enum.GetValues(typeof(L)).Length;
                }
            }
            catch (ArgumentException)
            {

            }
        }

        /// <summary>
        /// Test if a value is parsable from a integer variable type
        /// </summary>
        /// <param name="Num">Test Value</param>
        /// <returns>if this value is the goog type</returns>
        static public bool CanIParse<T>(object Num)
        {
            try
            {
                // Unboxing succeeds only when the boxed value is exactly T (or an enum whose
                // underlying type is T). A boxed int fails the byte test; no widening or narrowing
                // happens here.
                T t = (T)Num;
                return true;
            }
            catch (InvalidCastException)
            {

            }
            catch (Exception b)
            {
                // Anything other than a failed cast is logged rather than rethrown. This includes
                // a null Num, which throws NullReferenceException when unboxed to a value type.
                cLog.WarningWithStackFrame(b.Message);
            }
            return false;
        }
        /// <summary>
        /// Parser any numeric value
        /// </summary>
        /// <param name="Num"></param>
        public static T ParserNumeric<T>(object Num)
        {
            // The order does not pick a smallest fit. Only the branch matching the boxed type can
            // succeed, so each value passes through at most one cast.
            if (cConvertType.CanIParse<byte>(Num))
            {
                return (T)Convert.ChangeType((byte)Num, typeof(T));
            }
            if (cConvertType.CanIParse<short>(Num))
            {
                return (T)Convert.ChangeType((short)Num, typeof(T));
            }

            if (cConvertType.CanIParse<ushort>(Num))
            {
                return (T)Convert.ChangeType((ushort)Num, typeof(T));
            }

            if (cConvertType.CanIParse<int>(Num))
            {
                return (T)Convert.ChangeType((int)Num, typeof(T));
            }
            if (cConvertType.CanIParse<uint>(Num))
            {
                return (T)Convert.ChangeType((uint)Num, typeof(T));
            }
            if (cConvertType.CanIParse<long>(Num))
            {
                return (T)Convert.ChangeType((long)Num, typeof(T));
            }
            if (cConvertType.CanIParse<ulong>(Num))
            {
                return (T)Convert.ChangeType((ulong)Num, typeof(T));
            }

            // Non-integer inputs such as double or decimal fall through to a direct conversion.
            // ChangeType throws OverflowException when the value does not fit T, for example 300
            // to byte.
            return (T)Convert.ChangeType(Num, typeof(T));
        }
        #endregion

        /// <summary>
        /// Suite masque os bits pour savoir si il y a quelque chose de vrai dans nTyoe
        /// Cela veut que, une ou plusieurs champs de bits sont levées
        /// </summary>
        /// <param name="nType">Value to test</param>
        /// <param name="wSuiteMask">Comparer token</param>
        /// <returns>true = Suite masque os bits pour savoir si il y a quelque chose de vrai dans nTyoe
        /// Cela veut que, une ou plusieurs champs de bits sont levées</returns>
        public static bool AnyOn(uint nType, uint wSuiteMask)
        {
            // This is true if at least one bit is set in both values. A zero mask always gives
            // false.
            if ((nType & wSuiteMask) != 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Suite masque les bits pour savoir si tous correspondent
        /// Cela veut dire (suite masque = block de bits d'une même variable)
        /// </summary>
        /// <param name="nType">Value to test</param>
        /// <param name="wSuiteMask">Comparer token</param>
        /// <returns>true = Suite en tenant calcul par le masque des bits pour savoir si tous correspondent
        /// Cela veut dire (suite masque = block de bits d'une même variable)</returns>
        public static bool AllOn(uint nType, uint wSuiteMask)
        {
            // This is true when every bit set in nType is also set in the mask. A zero nType
            // always gives true, for example 0b0101 against 0b0111 gives true.
            if ((nType & wSuiteMask) == nType)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Convert a generic array into a string array
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="array"></param>
        /// <returns></returns>
        public static string[] ToStringArray<T>(T[] array)
        {
            string[] strArrayReturn = new string[array.Length];
            for (int i = 0; i < strArrayReturn.Length; i++)
            {
                // A null element throws NullReferenceException.
                strArrayReturn[i] = array[i].ToString();
            }
            return strArrayReturn;
        }
        /// <summary>
        /// Convert a generic array into a string
        /// </summary>
        /// <typeparam name="T">Generic array</typeparam>
        /// <param name="array">Array to conversion</param>
        /// <returns>String via the aray</returns>
        public static string ToString<T>(T[] array)
        {
            string strArrayReturn = "";
            for (int i = 0; i < array.Length; i++)
            {
                strArrayReturn += array[i].ToString();
                // The separator goes only between items, so {1,2,3} gives "1, 2, 3" and an empty
                // array gives "".
                if (array.Length > i + 1)
                {
                    strArrayReturn += ", ";
                }
            }
            return strArrayReturn;
        }

    }
}
