/*
 * Value/text pair whose two strings both start empty rather than null.
 */
namespace FenreNix.Classes
{
    public class Item
    {
        public string Value { get; set; }
        public string Text { get; set; }

        public Item()
        {
            Value = "";
            Text = "";
        }
    }
}
