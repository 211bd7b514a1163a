using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using PrilaNex.net;
using Xunit;

namespace PrilaNex.Tests.Net
{
    // WordBinding.CreateWordFile: export to Word turns a template's tagged text controls into
    // bindings on a data part the add-in later fills; a control without a tag, in the body or a
    // header, stops it, naming the tag before it.
    public class WordBindingTests
    {
        const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

        static string Docx(string body, string header = null)
        {
            string file = Path.Combine(Path.GetTempPath(), "PrilaNexWord" + Guid.NewGuid().ToString("N") + ".docx");
            using (var doc = WordprocessingDocument.Create(file, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            {
                var part = doc.AddMainDocumentPart();
                using (var writer = new StreamWriter(part.GetStream(FileMode.Create)))
                    writer.Write("<w:document xmlns:w=\"" + W + "\"><w:body>" + body + "</w:body></w:document>");
                if (header != null)
                    using (var writer = new StreamWriter(part.AddNewPart<HeaderPart>().GetStream(FileMode.Create)))
                        writer.Write("<w:hdr xmlns:w=\"" + W + "\">" + header + "</w:hdr>");
            }
            return file;
        }

        static string TextControl(string tag) =>
            "<w:sdt><w:sdtPr>" + (tag == null ? "" : "<w:tag w:val=\"" + tag + "\"/>") + "<w:placeholder/></w:sdtPr><w:sdtContent><w:p/></w:sdtContent></w:sdt>";

        [Fact]
        public void TaggedTextControlsAreBoundToElementsOfTheDataPart()
        {
            string file = Docx(TextControl("Customer") + TextControl("Total"));

            WordBinding.CreateWordFile(file);

            using (var doc = WordprocessingDocument.Open(file, false))
            {
                var main = doc.MainDocumentPart;
                XElement body = XElement.Load(main.GetStream());
                var bindings = body.Descendants(XName.Get("dataBinding", W)).ToList();
                Assert.Equal(new[] { "/ns0:Root[1]/ns0:Customer[1]", "/ns0:Root[1]/ns0:Total[1]" },
                    bindings.Select(b => (string)b.Attribute(XName.Get("xpath", W))).ToArray());
                string store = (string)bindings[0].Attribute(XName.Get("storeItemID", W));
                Assert.All(bindings, b => Assert.Equal(store, (string)b.Attribute(XName.Get("storeItemID", W))));

                var parts = main.CustomXmlParts.Select(p => XElement.Load(p.GetStream())).ToList();
                XElement data = parts.Single(p => p.Name.NamespaceName == "http://www.prilanex.com/data");
                Assert.Equal(new[] { "Customer", "Total" }, data.Elements().Select(e => e.Name.LocalName).ToArray());
                Assert.Contains(parts, p => p.Name.LocalName == "Template");
            }
            File.Delete(file);
        }

        [Fact]
        public void AControlWithoutATagIsRefusedNamingTheTagBeforeIt()
        {
            string file = Docx(TextControl("Customer") + TextControl(null));

            var error = Assert.Throws<Exception>(() => WordBinding.CreateWordFile(file));

            Assert.Equal("Tag after \"Customer\" is missing in the document template.", error.Message);
            File.Delete(file);
        }

        [Fact]
        public void AControlWithoutATagInAHeaderIsRefusedToo()
        {
            string file = Docx(TextControl("Customer"), TextControl(null));

            var error = Assert.Throws<Exception>(() => WordBinding.CreateWordFile(file));

            // The headers' tag tracker starts afresh.
            Assert.Equal("First tag is missing in the document template.", error.Message);
            File.Delete(file);
        }
    }
}
