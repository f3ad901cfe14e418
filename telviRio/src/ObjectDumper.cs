/*
 * Writes an object's public fields and properties as indented text, for logging a record that failed
 * to parse. Nested objects are written down to the given depth (collections do not use up a level);
 * ObjectDumperParams.All writes every level, and an object already written is not written again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace telviRio
{
    public enum ObjectDumperParams
    {
        /// <summary>
        /// This is the only member; passing it means a depth of int.MaxValue.
        /// </summary>
        All
    }

    public static class ObjectDumper
    {
        public static void Write(object element, int depth, TextWriter log)
        {
            // Each call gets a fresh set compared by reference, so a type's own Equals cannot
            // merge two distinct objects, and a cycle stops at the second visit.
            WriteObject("", element, depth, 0, log, new HashSet<object>(new ReferenceComparer()));
        }

        public static void Write(object element, ObjectDumperParams dumperParams, TextWriter log)
        {
            Write(element, int.MaxValue, log);
        }

        private static void WriteObject(string prefix, object element, int depth, int indent, TextWriter log, HashSet<object> written)
        {
            string pad = new string(' ', indent * 2);
            // Value types, strings, and reflection or delegate objects are printed with ToString
            // rather than walked, so a struct's fields are never listed.
            if (element == null || element is DBNull || element is ValueType || element is string
                || element is Type || element is MemberInfo || element is Assembly || element is Delegate)
            {
                log.WriteLine(pad + prefix + (element == null ? "null" : element is DBNull ? "DBNull" : element.ToString()));
                return;
            }
            // Items keep the same depth: at depth 1 an object's list member is entered at depth 0,
            // and its object items are shown by type only.
            if (element is IEnumerable enumerable && written.Add(element))
            {
                log.WriteLine(pad + prefix + element.GetType().Name + ":");
                foreach (object item in enumerable)
                {
                    WriteObject("- ", item, depth, indent + 1, log, written);
                }
                return;
            }
            // Reached by a collection already written, by exhausted depth, or by an object seen
            // before; only its type name is printed, in braces.
            if (depth <= 0 || element is IEnumerable || !written.Add(element))
            {
                log.WriteLine(pad + prefix + "{ " + element.GetType().FullName + " }");
                return;
            }

            log.WriteLine(pad + prefix + element.GetType().FullName + ":");
            foreach (MemberInfo member in element.GetType().GetMembers(BindingFlags.Public | BindingFlags.Instance))
            {
                object value;
                try
                {
                    // Indexers and write-only properties are skipped, as are methods, events and
                    // other non-data members that GetMembers returns.
                    if (member is FieldInfo field)
                        value = field.GetValue(element);
                    else if (member is PropertyInfo property && property.CanRead && property.GetIndexParameters().Length == 0)
                        value = property.GetValue(element, null);
                    else
                        continue;
                }
                catch (Exception e)
                {
                    // A getter that throws is shown as its message in angle brackets, using the
                    // inner exception that reflection wraps.
                    value = "<" + (e.InnerException ?? e).Message + ">";
                }
                // Each level of members costs one depth.
                WriteObject(member.Name + " = ", value, depth - 1, indent + 1, log, written);
            }
        }

        private class ReferenceComparer : IEqualityComparer<object>
        {
            /// <summary>
            /// Uses reference identity and the runtime's identity hash, so any Equals or
            /// GetHashCode that dumped types override is ignored.
            /// </summary>
            public new bool Equals(object x, object y) => ReferenceEquals(x, y);
            public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
        }
    }
}
