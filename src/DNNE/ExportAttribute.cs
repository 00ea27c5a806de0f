using System;
using System.Diagnostics.CodeAnalysis;

namespace DNNE
{
    // Attribute that is applied to a method to tell DNNE to export the method as an unmanaged function with the specified name
    /// <include file='Docs/Export.xml' path='doc/members/member[@name="T:DNNE.ExportAttribute"]/*' />
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    [ExcludeFromCodeCoverage]
    internal sealed class ExportAttribute : Attribute
    {
        /// <include file='Docs/Export.xml' path='doc/members/member[@name="M:DNNE.ExportAttribute.#ctor(System.String)"]/*' />
        public ExportAttribute()
        {
        }

        /// <include file='Docs/Export.xml' path='doc/members/member[@name="P:DNNE.ExportAttribute.EntryPoint"]/*' />
        public string EntryPoint
        {
            // Read by DNNE as the exported symbol name; when unset the method's own name is used.
            get;
            set;
        }
    }
}
