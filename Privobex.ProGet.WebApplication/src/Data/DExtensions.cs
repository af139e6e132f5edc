/*
 * Turns each row of a DataTable into a new object by setting each public property from the column
 * with the same name. For each target type, a nested generic static class emits a DynamicMethod
 * once and caches it as a delegate. That method calls the parameterless constructor and reads each
 * property's column through the DataRow string indexer. For reference and Nullable<T> properties
 * it maps DBNull to null, then it calls the setter. AsStrongTyped runs the cached delegate over
 * every row.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Data;
using System.Collections.Generic;

namespace Privobex.ProGet.WebApplication.Data
{
    using SCGI = System.Reflection.BindingFlags;
    
    internal static class DExtensions
    {
        /// <summary>
        /// This is a lazy iterator, so because of yield the null check and adapter check run only
        /// when enumeration starts, not at the call. An ArgumentException means the adapter for
        /// TResult could not be built, for example because a public property has no public setter.
        /// </summary>
        public static IEnumerable<TResult> AsStrongTyped<TResult>(this DataTable table) where TResult: class, new()
        {
            if (table == null)
                throw new ArgumentNullException("table");

            var adapter = AdapterFactory<TResult>.Adapter;
            if (adapter == null)
                throw new ArgumentException();

            foreach (DataRow row in table.Rows)
                yield return adapter(row);
        }

        /// <summary>
        /// True for reference types and Nullable&lt;T&gt;, the property types that can hold null
        /// when a column is DBNull. For example, string and int? give true, while int gives false.
        /// </summary>
        static bool IsNullable(Type t) { 
            return t.IsClass || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>);
        }

        /// <summary>
        /// Getter of DataRow[string]. A property name with no matching column makes it throw when a
        /// row is read, not when the adapter is built.
        /// </summary>
        static readonly MethodInfo DataRowIndexer = typeof(DataRow).GetProperty("Item", typeof(object), new[] { typeof(string) }).GetGetMethod();

        /// <summary>
        /// Open generic definition found by name. It is closed per property type with
        /// MakeGenericMethod and called from the emitted IL.
        /// </summary>
        static readonly MethodInfo _DBNullCastClass = typeof(DExtensions).GetMethod("DBNullCastClass", SCGI.Static | SCGI.NonPublic);
        static TResult DBNullCastClass<TResult>(object value) where TResult: class
        {
            if (value == DBNull.Value)
                return null;
            else
                return (TResult)value;
        }

        /// <summary>
        /// Same lookup for the value-type helper. It is closed over the underlying type of a
        /// Nullable&lt;T&gt; property.
        /// </summary>
        static readonly MethodInfo _DBNullUnbox = typeof(DExtensions).GetMethod("DBNullUnbox", SCGI.Static | SCGI.NonPublic);
        static Nullable<TResult> DBNullUnbox<TResult>(object value) where TResult: struct
        {
            if (value == DBNull.Value)
                return null;
            else
                return (TResult)value;
        }

        static class AdapterFactory<T> where T: class, new()
        {
            /// <summary>
            /// A static constructor runs once per T, so the adapter is built once and reused. Any
            /// exception is swallowed and leaves Adapter null, which AsStrongTyped then turns into
            /// an ArgumentException.
            /// </summary>
            static AdapterFactory()
            {
                try
                {
                    Adapter = BuildAdapter();
                }
                catch
                {
                }
            }

            public static Func<DataRow, T> Adapter
            {
                get;
                private set;
            }

            static Func<DataRow, T> BuildAdapter()
            {
                // Associating the method with DExtensions lets the emitted IL call the private
                // DBNullCastClass and DBNullUnbox helpers.
                var method = new DynamicMethod("", typeof(T), new[] { typeof(DataRow) }, typeof(DExtensions));

                var g = method.GetILGenerator();

                // The new() constraint guarantees a public parameterless constructor. The new
                // object stays on the stack for the whole property loop.
                g.Emit(OpCodes.Newobj, typeof(T).GetConstructor(Type.EmptyTypes));

                var properties = typeof(T).GetProperties();
                foreach (var prop in properties)
                {
                    g.Emit(OpCodes.Dup); // original
                    g.Emit(OpCodes.Ldarg_0); // original, row
                    g.Emit(OpCodes.Ldstr, prop.Name); // original, row, "Name"
                    // Next the raw value is converted. An int property is unboxed directly, so
                    // DBNull or a differently typed boxed value throws InvalidCastException. A
                    // string property goes through DBNullCastClass<string>, and an int? property
                    // goes through DBNullUnbox<int>.
                    g.Emit(OpCodes.Callvirt, DataRowIndexer); // original, object
                    
                    /* original, object
                        * If nullable: call methodDBNullUnbox/DBNullCastClass<PropertyType>()
                        * IF property type is value type: unbox
                        */

                    if (!IsNullable(prop.PropertyType))
                        g.Emit(OpCodes.Unbox_Any, prop.PropertyType); // original, unboxedValue
                    else if (prop.PropertyType.IsClass)
                        g.Emit(OpCodes.Call, _DBNullCastClass.MakeGenericMethod(prop.PropertyType)); // original, value
                    else
                        g.Emit(OpCodes.Call, _DBNullUnbox.MakeGenericMethod(prop.PropertyType.GetGenericArguments()[0])); // original, value

                    // The setter consumes the object and the value, leaving only the original
                    // object for the next Dup or for the final Ret.
                    g.Emit(OpCodes.Callvirt, prop.GetSetMethod());
                }

                g.Emit(OpCodes.Ret);

                return (Func<DataRow, T>)method.CreateDelegate(typeof(Func<DataRow, T>));
            }
        }
    }
}
