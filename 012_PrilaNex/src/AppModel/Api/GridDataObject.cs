/*
 * Wraps a grid data object held as a single JSON string.
 */
namespace PrilaNex.AppModel.Api
{
    public class GridDataObject
    {
        public string JsonObject { get; set; }
    }
}
