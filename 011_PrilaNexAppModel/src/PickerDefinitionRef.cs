/*
 * Refers to a picker definition by its name.
 */
namespace PrilaNex.AppModel
{
    public class PickerDefinitionRef
    {
        public string DefinitionName { get; set; }
    }
}
