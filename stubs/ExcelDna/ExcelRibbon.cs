// Stand-in for ExcelDna.Integration.CustomUI.ExcelRibbon (Excel-DNA): the base class of a ribbon
// whose callbacks Excel calls by name.
namespace ExcelDna.Integration.CustomUI
{
    public abstract class ExcelRibbon
    {
    }
}
