using System;
using System.Diagnostics.CodeAnalysis;

namespace DNNE
{
    // Attribute that can be applied to any method or parameter to tell DNNE the exact
    // code that should be used in the generated C declaration.
    /// <include file='Docs/C99DeclCode.xml' path='doc/members/member[@name="T:DNNE.C99DeclCodeAttribute"]/*' />
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter, Inherited = false)]
    [ExcludeFromCodeCoverage]
    internal sealed class C99DeclCodeAttribute : Attribute
    {
        /// <include file='Docs/C99DeclCode.xml' path='doc/members/member[@name="M:DNNE.C99DeclCodeAttribute.#ctor(System.String)"]/*' />
        public C99DeclCodeAttribute(string code)
        { }
    }
}
