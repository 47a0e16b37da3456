namespace System.Runtime.CompilerServices {
    
    /// <summary>
    /// This attribute is used to mark an <c>in</c> parameter as read only. 
    /// </summary>
    /// <remarks>
    /// Used by C# 7.2 compiler. 
    /// </remarks>
    [global::System.AttributeUsageAttribute(global::System.AttributeTargets.Parameter | global::System.AttributeTargets.ReturnValue, AllowMultiple=false, Inherited=false)]
    [global::Microsoft.CodeAnalysis.EmbeddedAttribute()]
    internal sealed class IsReadOnlyAttribute : global::System.Attribute {
        
        public IsReadOnlyAttribute() {
        }
    }
}
