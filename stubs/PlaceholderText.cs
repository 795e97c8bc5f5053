// Stand-in for .NET's TextBox.PlaceholderText, which net48 lacks: it keeps its value; Mono's TextBox draws no placeholder.
using System.Runtime.CompilerServices;

namespace TiktokVideoLab;

internal static class PlaceholderTextExtension
{
    private static readonly ConditionalWeakTable<TextBox, string> Values = new();

    extension(TextBox box)
    {
        internal string PlaceholderText
        {
            get => Values.TryGetValue(box, out var value) ? value : "";
            set { Values.Remove(box); Values.Add(box, value); }
        }
    }
}
