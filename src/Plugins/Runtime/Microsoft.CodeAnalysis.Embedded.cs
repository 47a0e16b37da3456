namespace Microsoft.CodeAnalysis {
    /// <summary>
    /// A compiler generated attribute that contains the Guid of a "content" assembly. Used when embedding types into assemblies.
    /// </summary>
    [global::System.AttributeUsageAttribute(global::System.AttributeTargets.Class | global::System.AttributeTargets.Struct | global::System.AttributeTargets.Assembly | global::System.AttributeTargets.Module | global::System.AttributeTargets.Enum | global::System.AttributeTargets.Interface | global::System.AttributeTargets.Delegate, AllowMultiple=true, Inherited=false)]
    [global::System.Diagnostics.ConditionalAttribute("COMPILED_BY_ROSLYN")]
    internal sealed class EmbeddedAttribute : global::System.Attribute {
        
        public EmbeddedAttribute() {
        }
    }
}
