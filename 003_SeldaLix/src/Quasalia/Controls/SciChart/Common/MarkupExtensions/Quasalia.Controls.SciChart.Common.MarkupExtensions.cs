using System;
using System.Windows;
using System.Windows.Markup;

namespace Quasalia.Controls.SciChart.Common.MarkupExtensions
{
    //
    // Summary:
    //     Markup extension that provides a System.Type, given either directly or by its type name.
    internal class TypeExtension : MarkupExtension
    {
        //
        // Summary:
        //     Initializes a new instance of the Quasalia.Controls.SciChart.Common.MarkupExtensions.TypeExtension
        //     class.
        public TypeExtension()
        {
        }

        //
        // Summary:
        //     Initializes a new instance of the Quasalia.Controls.SciChart.Common.MarkupExtensions.TypeExtension
        //     class.
        //
        // Parameters:
        //   type:
        //     The type.
        public TypeExtension(Type type)
        {
            Type = type;
        }

        //
        // Summary:
        //     When you override ProvideValue in a derived class, returns an object that is
        //     provided as the value of the target property for this markup extension.
        //
        // Parameters:
        //   serviceProvider:
        //     A service provider helper that can provide services for the markup extension.
        //
        // Returns:
        //     The object value to set on the property where the extension is applied.
        //
        // Exceptions:
        //   T:System.InvalidOperationException:
        //     Neither Type nor TypeName is specified.
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // An explicit Type takes precedence; TypeName is read only while Type is null.
            if (Type == null)
            {
                if (string.IsNullOrEmpty(TypeName))
                {
                    // A missing name throws before the provider is checked, even when no service
                    // provider is given.
                    throw new InvalidOperationException("No TypeName or Type specified.");
                }
                // Without a provider or resolver, UnsetValue is returned instead of throwing, so
                // the target property gets no value from this extension.
                if (serviceProvider == null)
                {
                    return DependencyProperty.UnsetValue;
                }
                IXamlTypeResolver xamlTypeResolver = serviceProvider.GetService(typeof(IXamlTypeResolver)) as IXamlTypeResolver;
                if (xamlTypeResolver == null)
                {
                    return DependencyProperty.UnsetValue;
                }
                // The resolved type is stored in Type, so later calls return it without resolving
                // again, even if TypeName changes.
                Type = xamlTypeResolver.Resolve(TypeName);
            }
            return Type;
        }

        //
        // Summary:
        //     Gets or sets the System.Type.
        //
        // Returns:
        //     The type.
        public Type Type { get; set; }

        //
        // Summary:
        //     Gets or sets the name of the type.
        //
        // Returns:
        //     The name of the type.
        public string TypeName { get; set; }
    }
}
