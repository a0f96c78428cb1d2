// Stand-in for Xamarin.Forms.MaskedEntry, which no registry serves: an Entry whose Mask really
// formats the text. In the mask an "X" takes the next typed character and any other character is
// written as it stands, so with "XX/XX/XXXX" the text 31122026 becomes 31/12/2026.
using System.Text;

namespace Xamarin.Forms.MaskedEntry
{
    public class MaskedEntry : Entry
    {
        public static readonly BindableProperty MaskProperty =
            BindableProperty.Create(nameof(Mask), typeof(string), typeof(MaskedEntry), null);

        public MaskedEntry()
        {
            TextChanged += (sender, e) =>
            {
                var formatted = ApplyMask(e.NewTextValue);
                if (formatted != e.NewTextValue)
                    Text = formatted;
            };
        }

        public string Mask
        {
            get => (string)GetValue(MaskProperty);
            set => SetValue(MaskProperty, value);
        }

        string ApplyMask(string text)
        {
            if (string.IsNullOrEmpty(Mask) || string.IsNullOrEmpty(text))
                return text;

            var typed = new StringBuilder();
            foreach (var c in text)
                if (Mask.IndexOf(c) < 0 || c == 'X')
                    typed.Append(c);

            var output = new StringBuilder();
            int i = 0;
            foreach (var m in Mask)
            {
                if (i >= typed.Length)
                    break;
                output.Append(m == 'X' ? typed[i++] : m);
            }
            return output.ToString();
        }
    }
}
