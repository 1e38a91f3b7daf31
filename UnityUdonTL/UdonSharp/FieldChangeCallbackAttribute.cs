using System;
using JetBrains.Annotations;

namespace UnityUdonTL.UdonSharp
{
    /// <summary>
    /// When you want to use a property as a callback for when another variable is changed, you must omit attributes from the callback property
    /// If you include both, weird things will happen!
    /// </summary>
    [PublicAPI]
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    // ReSharper disable once InvalidXmlDocComment
    public class FieldChangeCallbackAttribute : Attribute
    {
        /// <summary>
        /// Name of a property on the field's declaring type; SetProgramVariable calls that
        /// property's setter instead of writing the field.
        /// </summary>
        public string CallbackPropertyName { get; private set; }

        /// <summary>
        /// Parameterless form is private, so the attribute can only be applied with a property
        /// name.
        /// </summary>
        private FieldChangeCallbackAttribute() : base()
        {

        }

        public FieldChangeCallbackAttribute(string targetPropertyName) : base()
        {
            CallbackPropertyName = targetPropertyName;
        }
    }
}
