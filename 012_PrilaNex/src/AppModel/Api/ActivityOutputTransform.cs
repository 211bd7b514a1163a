/*
 * Describes an output transform as an array of filtered row indices.
 */
namespace PrilaNex.AppModel.Api
{
    public class ActivityOutputTransform
    {
        public int[] FilteredRowIndices { get; set; }
    }

}
