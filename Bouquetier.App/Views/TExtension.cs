using Avalonia.Markup.Xaml;
using Bouquetier.Core;

namespace Bouquetier.App.Views;

/// <summary>Übersetzter Text in XAML: <c>{v:T 'Deutscher Text'}</c> wird zu <see cref="Loc.T"/>.</summary>
public sealed class TExtension(string text) : MarkupExtension
{
    public override object ProvideValue(IServiceProvider serviceProvider) => Loc.T(text);
}
