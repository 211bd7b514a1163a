using PrilaNex;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Xml.Serialization;

namespace PrilaNex.AppModel
{
    public class ContainerVisualProps
    {
        public string borderColor { get; set; } //visual properties - main container
        public string border { get; set; }
        public string borderStyle { get; set; }
        public string background { get; set; }
    }

    public class GridTrackProps : ContainerVisualProps
    {
        public string name { get; set; } //name of the grid track

        //track style properties
        public string size { get; set; } //width for a column track, height for a row track
        public string units { get; set; } //'fixed' or 'auto' or 'fill'

        public string fill { get; set; } // {'size': <Number>, 'hScroll:'show'/'hide'/'auto', 'vScroll':'show'/'hide'/'auto', 'hFreeze':'show'/'hide'/'auto', 'vFreeze':'show'/'hide'/'auto'} - considered only if the units is 'fill'

        //grid-and container layout properties - for the track and all its cells
        public string hAlignItems { get; set; } //when the inner layout of a container is auto: the horizontal alignment of the items in the cell
        public string vAlignItems { get; set; }//when the inner layout of a container is auto: the vertical alignment of the items in the cell
        public string hContentAlignItems { get; set; } //the alignment of the whole looping cells content horizontally
        public string vContentAlignItems { get; set; }//the alignment of the whole looping cells content vertically
        public string padItems { get; set; } //padding for all items in the track. for the values, see 'padding' in GridCellProps class

    }

    public class GridCellProps : ContainerVisualProps
    {
        //grid & container layout properties
        public string row { get; set; } //start row index
        public string row2 { get; set; } //end row index
        public string col { get; set; } //start column index
        public string col2 { get; set; } //end column index
        public string vAlign { get; set; } //vertical alignment inside the grid (when the height is not specified)
        public string hAlign { get; set; } //horizontal alignment inside the grid (when width is not specified)
        public string padding { get; set; } //paddings for the inner rectangle {top, bottom, left, right}
        public string vContentAlign { get; set; } //if this container is an inner layout of the grid: vertical alignment of the content
        public string hContentAlign { get; set; } //if this container is an inner layout of the grid: horizontal alignment of the content
    }

    public class CellProps : GridCellProps
    {
        public object value { get; set; } //untyped value 
        public object text { get; set; } //display text

        // other styling properties 
        public string formatString { get; set; }
    }

    public class GridData
    {
        public GridTrackProps[] gridRows { get; set; }
        public GridTrackProps[] gridColumns { get; set; }
        public CellProps[] gridCells { get; set; }
    }
}
