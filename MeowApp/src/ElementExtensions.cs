/*
 * Sets a WPF element's horizontal alignment through a chainable extension that returns that same
 * element.
 */
using System.Windows;

namespace Meow.App
{
    internal static class ElementExtensions
    {
        public static T WithAlignment<T>(this T element,
            HorizontalAlignment alignment)
            where T : FrameworkElement
        {
            element.HorizontalAlignment = alignment;
            // Returning T rather than FrameworkElement keeps the caller's concrete type for
            // further chained calls.
            return element;
        }
    }
}
