/*
 * Text-valued DisplayValue, built from a value and its description.
 */
namespace PrilaNex.net
{
    public class DisplayString : DisplayValue<string>
    {
        public DisplayString(string value, string description) : base(value, description)
        {
        }
    }
}
