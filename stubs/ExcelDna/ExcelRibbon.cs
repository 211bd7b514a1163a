// Stand-in for ExcelDna.Integration.CustomUI.ExcelRibbon (Excel-DNA): the base class of a ribbon
// whose callbacks Excel calls by name. GetCustomUI gives the ribbon definition of the add-in's .dna
// file (the file of the .xll's name beside it, ExcelDnaUtil.XllPath): its CustomUI element's customUI.
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace ExcelDna.Integration.CustomUI
{
    public abstract class ExcelRibbon
    {
        public virtual string GetCustomUI(string RibbonID)
        {
            var dna = XDocument.Load(Path.ChangeExtension(ExcelDnaUtil.XllPath, ".dna"));
            var customUI = dna.Root.Elements("CustomUI").Elements().FirstOrDefault();
            return customUI?.ToString();
        }
    }
}
