// Stand-in for ExcelDna.Integration.CustomUI.ExcelRibbon (Excel-DNA): the base class of a ribbon
// whose callbacks Excel calls by name; GetCustomUI gives the ribbon XML.
namespace ExcelDna.Integration.CustomUI
{
    public abstract class ExcelRibbon
    {
        public virtual string GetCustomUI(string RibbonID)
        {
            return null;
        }
    }
}
