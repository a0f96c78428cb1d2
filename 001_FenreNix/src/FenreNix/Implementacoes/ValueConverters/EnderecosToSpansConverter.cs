/*
 * Turns a multi-line string into a FormattedString for binding: a fixed heading span, then one
 * span per later line, each prefixed with a newline. Lines containing "[P]" are shown red and
 * bold. Non-string input yields an empty FormattedString.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace FenreNix.Implementacoes.ValueConverters
{
    public class EnderecosToSpansConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var formattedString = new FormattedString();

            if (value is string stringValue)
            {
                // Each newline character is its own split point, so a two-character newline leaves
                // an empty entry that still gets a span.
                var lines = stringValue.Split(Environment.NewLine.ToCharArray());
                // Split always returns at least one element, so any string, even an empty one,
                // gets the heading.
                if (lines.Length > 0)
                {
                    formattedString.Spans.Add(new Span() { Text = "Endereços:" });
                    // Starts at 1, so the heading replaces the first line; "x\nA\nB" gives the
                    // heading, then A and B.
                    for (int i = 1; i < lines.Length; i++)
                    {
                        string spanText = Environment.NewLine + lines[i];
                        var spanColor = Color.Default;
                        var spanFontAttributes = FontAttributes.None;
                        if (spanText.Contains("[P]"))
                        {
                            spanColor = Color.Red;
                            spanFontAttributes = FontAttributes.Bold;
                        }

                        var span = new Span() { Text = spanText, TextColor = spanColor, FontAttributes = spanFontAttributes };
                        formattedString.Spans.Add(span);
                    }
                }
            }

            return formattedString;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
