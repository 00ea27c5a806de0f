using System;
using System.Diagnostics.CodeAnalysis;

namespace DNNE
{
    // Attribute that can applied to any parameter or return value to tell DNNE the exact
    // type that should be used in the generated C declaration. This is useful when the
    // exact data type to use has special meaning.
    /// <include file='Docs/C99Type.xml' path='doc/members/member[@name="T:DNNE.C99TypeAttribute"]/*' />
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue, Inherited = false)]
    [ExcludeFromCodeCoverage]
    internal sealed class C99TypeAttribute : Attribute
    {
        /// <include file='Docs/C99Type.xml' path='doc/members/member[@name="M:DNNE.C99TypeAttribute.#ctor(System.String)"]/*' />
        public C99TypeAttribute(string code)
        { }
    }
}
