/*
 * Defines a marker attribute with no data, usable once per class and not inherited by subclasses.
 */
using System;

namespace Privobex.Data
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    internal sealed class DataDomainAttribute : Attribute
    {
        public DataDomainAttribute()
        {
        }
    }
}
