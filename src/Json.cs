/*
 * Writes objects as JSON text by reflection, without any JSON library. ToJsonObject picks the
 * object form, or wraps types that have no public properties as {"object":...}. ToJsonObjectCore
 * writes each property as "name":value, ToJsonValue chooses the form for each value,
 * NonBuiltinTypeToJsonValue turns sequences into arrays, and ToJsonString escapes text. A nested
 * object that is not a sequence reaches ToJsonObjectCore with T inferred as object, which has no
 * properties, so it comes out as its quoted ToString text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace TelraVo
{
    public class Json {
        /**
         <summary>JSONのObjectを返す</summary>
         <typeparam name="T">target class.</typeparam>
         <param name="object">The object.</param>
         <returns><![CDATA[JSONのObject 例 {"total":"1","catch_time_min":null}
         nullの場合、プロパティを保つためnullを返す]]></returns>
         */
        public static string ToJsonObject<T>(T @object)
        {
            // The property check uses the static type T, not the runtime type of the argument.
            return typeof(T).GetProperties().Any() ? ToJsonObjectCore(@object) : "{\"object\":" + ToJsonString(@object) + "}";
        }

        /// <summary>JSONのObjectを返す</summary>
        /// <typeparam name="T">JSON化する型</typeparam>
        /// <param name="object">T 型のオブジェクト。</param>
        /// <returns>
        /// JSONのObject 例 {"total":"1","catch_time_min":null}
        /// nullの場合、プロパティを保つためnullを返す
        /// </returns>
        private static string ToJsonObjectCore<T>(T @object)
        {
            // Because the properties come from T, a derived object passed as its base type writes
            // only the base type's properties.
            PropertyInfo[] properties = typeof(T).GetProperties();

            if (!properties.Any())
            {
                return ToJsonString(@object);
            }

            StringBuilder jsonObject = new StringBuilder();

            for (int i = 0; i < properties.Length; i++)
            {
                PropertyInfo pi = properties[i];

                if (jsonObject.Length > 0)
                {
                    jsonObject.Append(',');
                }
                // Property names are written without escaping, in the order reflection returns
                // them.
                jsonObject.AppendFormat("\"{0}\":{1}", pi.Name, ToJsonValue(pi.GetValue(@object, null)));
            }

            return "{" + jsonObject + "}";
        }

        /// <summary>JSONの値を返す</summary>
        /// <param name="value">object 型の値</param>
        /// <returns>
        /// JSONの値
        /// number: { '-' }, {'0'～'9'}, ('.' {'0'～'9'}+){ ( ('e' | 'E' ) {'-' | '+' }{'0'～'9'}+ )+ }
        /// string: {'\u0000'～'\uffff'}* でエスケープは { '\' ( 'b' | 't' | 'n' | 'f' | 'r' | '"' | '/' | '\' ) | '\' 'u' convert hex }
        /// array: '[' value [ ',' value ]* ']'
        /// true: 'true'
        /// false: 'false'
        /// null: 'null'
        /// </returns>
        private static string ToJsonValue(object value)
        {
            if (value == null)
            {
                return "null";
            }
            else if (value is string || value is char || value.GetType() == typeof(object))
            {
                return ToJsonString(value);
            }
            else if (value is bool)
            {
                // bool.ToString gives "True" or "False", and lowering it gives the JSON literals
                // true and false.
                return value.ToString().ToLower();
            }
            else if (IsBuiltinType(value))
            {
                // The invariant culture keeps '.' as the decimal separator, so 1.5 is written as
                // 1.5 under any locale.
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            else
            {   // オブジェクトはネストされたJSONのObjectを返す
                return NonBuiltinTypeToJsonValue(value);
            }
        }

        /// <summary>エスケープしたJSONの文字列を返す</summary>
        /// <param name="value">値</param>
        /// <returns>'"' で囲み、'"' と '\' と制御文字をエスケープした文字列</returns>
        private static string ToJsonString(object value)
        {
            StringBuilder jsonString = new StringBuilder("\"");

            // Only the double quote, the backslash and characters below U+0020 are escaped.
            // Everything else, including '/' and non-ASCII text, is copied as-is.
            foreach (char c in Convert.ToString(value))
            {
                if (c == '"' || c == '\\')
                {
                    jsonString.Append('\\').Append(c);
                }
                else if (c < ' ')
                {
                    jsonString.AppendFormat("\\u{0:x4}", (int)c);
                }
                else
                {
                    jsonString.Append(c);
                }
            }

            return jsonString.Append('"').ToString();
        }

        /// <summary>組込みの型かどうか調べる</summary>
        /// <param name="value">値</param>
        /// <returns>組込みの型ならtrue。それ以外はfalse。</returns>
        /// <exception cref="System.ArgumentNullException">valueがnull。</exception>
        private static bool IsBuiltinType(object value)
        {
            if (value == null)
            {
                // ToJsonValue handles null before calling this, so the throw is reached only by a
                // direct null call.
                throw new ArgumentNullException("value");
            }

            // Plain ObjectTypeは組込み型とみなす
            return value is string ||
                   value is bool ||
                   value is byte ||
                   value is sbyte ||
                   value is char ||
                   value is decimal ||
                   value is double ||
                   value is float ||
                   value is int ||
                   value is uint ||
                   value is long ||
                   value is ulong ||
                   value is short ||
                   value is ushort ||
                   value.GetType() == typeof(object);
        }

        /// <summary>組込みの型以外のオブジェクトを変換する</summary>
        /// <param name="value">対象のオブジェクト</param>
        /// <returns>JSON文字列</returns>
        private static string NonBuiltinTypeToJsonValue(object value)
        {
            // オブジェクトはネストされたJSONのObjectを返す
            IEnumerable<object> enumerable = null;

            // An ICollection is written in full. Any other IEnumerable is cut to its first 10
            // items, so a lazy sequence of 20 numbers gives only the first 10.
            if (value is System.Collections.ICollection)
            {
                enumerable = ((System.Collections.ICollection)value).Cast<object>();
            }
            else if (value is System.Collections.IEnumerable)
            {
                // 循環参照参照先のプロパティで列挙しようとすると無限ループになるので制限値を付けておく
                enumerable = ((System.Collections.IEnumerable)value).Cast<object>().Take(10);
            }

            if (enumerable == null)
            {
                // Here T is inferred as object, so the value ends up written as a quoted string,
                // for example a boxed DateTime as its ToString text.
                return ToJsonObjectCore(value);
            }
            else
            {
                // Each element goes back through ToJsonValue, so an int array {1,2} gives [1,2],
                // and nested collections become nested arrays.
                return string.Format("[{0}]", string.Join(",", enumerable.Select(ToJsonValue)));
            }
        }
    }
}
