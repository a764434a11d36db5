/*
 * Lets subclasses serve as XAML markup extensions directly, because ProvideValue returns the
 * converter instance itself.
 */
using System;
using System.Windows.Markup;

namespace VODRecorder2.converter
{
    /// <summary>
    ///     Base converter shortener
    /// </summary>
    internal abstract class BaseConverter : MarkupExtension
    {
        public override object ProvideValue(IServiceProvider serviceProvider) => this;
    }
}
