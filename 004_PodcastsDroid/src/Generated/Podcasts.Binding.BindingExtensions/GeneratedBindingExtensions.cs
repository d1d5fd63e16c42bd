using System;
using System.Runtime.CompilerServices;
using Microsoft.Maui.Controls;

namespace Microsoft.Maui.Controls.Generated
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Maui.Controls.BindingSourceGen, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null", "1.0.0.0")]
    internal static class GeneratedBindingInterceptors
    {
        // Check if we should use the setter for bidirectional scenarios
        private static bool ShouldUseSetter(BindingMode mode, BindableProperty bindableProperty)
        {
            return mode == BindingMode.TwoWay ||
                   mode == BindingMode.OneWayToSource ||
                   (mode == BindingMode.Default && 
                    (bindableProperty.DefaultBindingMode == BindingMode.TwoWay || 
                     bindableProperty.DefaultBindingMode == BindingMode.OneWayToSource));
        }
        
        // Overload without BindableProperty for cases where we don't need smart detection
        private static bool ShouldUseSetter(BindingMode mode)
        {
            return mode == BindingMode.TwoWay ||
                   mode == BindingMode.OneWayToSource ||
                   mode == BindingMode.Default; // Conservative fallback
        }
    }
}
