using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Linq;
using Microsoft.Office.Core;
using PrilaNex.net;
using Xunit;

namespace PrilaNex.Tests.Net
{
    public class RibbonTests
    {
        /// <summary>
        /// The ribbon Excel gets from the add-in (PrilaNexRibbon.GetCustomUI, the .dna beside the .xll):
        /// each callback it names is a method of PrilaNexRibbon taking what Office hands it, and each
        /// button callback of PrilaNexRibbon has a button.
        /// </summary>
        [Fact]
        public void DefinitionNamesTheRibbonCallbacks()
        {
            DataFunctionsEngine.Load();
            // Made without its class initializer, which needs WPF (not under Mono).
            var ribbon = (PrilaNexRibbon)FormatterServices.GetUninitializedObject(typeof(PrilaNexRibbon));
            var callbacks = XElement.Parse(ribbon.GetCustomUI("Microsoft.Excel.Workbook")).DescendantsAndSelf()
                .SelectMany(e => e.Attributes()).Where(a => a.Name.LocalName == "onLoad" || a.Name.LocalName == "onAction" || a.Name.LocalName.StartsWith("get")).ToList();
            foreach (var callback in callbacks)
            {
                var method = typeof(PrilaNexRibbon).GetMethod(callback.Value);
                Assert.True(method != null, callback.Value + " is no method of PrilaNexRibbon");
                Assert.Equal(callback.Name.LocalName == "onLoad" ? typeof(IRibbonUI) : typeof(IRibbonControl), method.GetParameters().Single().ParameterType);
            }
            var actions = typeof(PrilaNexRibbon).GetMethods().Where(m => m.ReturnType == typeof(void) && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[] { typeof(IRibbonControl) }));
            Assert.Empty(actions.Select(m => m.Name).Except(callbacks.Where(a => a.Name.LocalName == "onAction").Select(a => a.Value)));
        }
    }
}
