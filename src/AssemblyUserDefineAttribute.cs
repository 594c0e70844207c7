/*
 * Stores arbitrary name/value string pairs as assembly-level attributes and reads them back by
 * name at run time. Several pairs may sit on one assembly, and lookups scan them in the order
 * reflection returns them.
 */
using System;
using System.Linq;
using System.Reflection;

namespace TelraVo
{
    /// <summary>アセンブリに名前付きの値を定義する属性</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class AssemblyUserDefineAttribute : Attribute
    {
        /// <summary>コンストラクタ</summary>
        /// <param name="name">名前</param>
        /// <param name="value">値</param>
        public AssemblyUserDefineAttribute(string name, string value)
        {
            Name = name;
            Value = value;
        }

        /// <summary>名前</summary>
        internal string Name { get; set; }

        /// <summary>値</summary>
        internal string Value { get; set; }

        /// <summary>指定したアセンブリから名前に対応する値を取得する</summary>
        /// <param name="name">名前</param>
        /// <param name="assembly">対象のアセンブリ。nullの場合はエントリアセンブリ。</param>
        /// <returns>値。見つからなければnull。</returns>
        internal static string GetValue(string name, Assembly assembly)
        {
            // With no assembly given, the lookup uses the entry assembly, which is the executable
            // that started the process rather than this library.
            Assembly target = assembly ?? Assembly.GetEntryAssembly();
            var attributes = target.GetCustomAttributes(typeof(AssemblyUserDefineAttribute), false).Cast<AssemblyUserDefineAttribute>();
            foreach (AssemblyUserDefineAttribute attribute in attributes)
            {
                // The match uses ordinal, case-sensitive string equality, so "ReaderExeName" does
                // not match "readerexename". When a name occurs more than once, the first
                // attribute returned wins.
                if (attribute.Name == name)
                {
                    return attribute.Value;
                }
            }
            // A missing name gives null rather than throwing, so callers must handle null.
            return null;
        }

        /// <summary>エントリアセンブリから名前に対応する値を取得する</summary>
        /// <param name="name">名前</param>
        /// <returns>値。見つからなければnull。</returns>
        internal static string GetValue(string name)
        {
            return GetValue(name, null);
        }
    }
}
