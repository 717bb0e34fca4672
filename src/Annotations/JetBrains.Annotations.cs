using System;

namespace WebInstaller.Annotations {
    [AttributeUsage(AttributeTargets.Parameter, Inherited = true)]
    public sealed class InvokerParameterNameAttribute : Attribute {
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class LocalizationRequiredAttribute : Attribute {

        public LocalizationRequiredAttribute() : this(true) { }

        public LocalizationRequiredAttribute(bool required) {
            Required = required;
        }

        public bool Required { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface)]
    public sealed class CannotApplyEqualityOperatorAttribute : Attribute {
    }

    /// <summary>
    /// When applied to a class declaration's attribute, requires an argument of the specified type.
    /// Also suppresses subclasses from needing the same attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true), BaseTypeRequired(typeof(Attribute))]
    public sealed class BaseTypeRequiredAttribute : Attribute {
        /// <summary>
        /// A type of argument which has to be passed to each instance of self's attribute.
        /// </summary>
        /// <param name="baseType">The type of valid arguments.</param>
        public BaseTypeRequiredAttribute([NotNull] Type baseType) {
            BaseType = baseType;
        }

        [NotNull]
        public Type BaseType { get; private set; }
    }

    /// <summary>
    /// The marked element can never be null.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property |
                    AttributeTargets.Delegate | AttributeTargets.Field)]
    public sealed class NotNullAttribute : Attribute {
    }

    /// <summary>
    /// The method raises INotifyPropertyChanged.PropertyChanged for the property it is given.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute {
    }
}
