/*
 * Turns the content controls of a Word package into bindings against a generated custom XML data
 * part. CreateWordFile loads the main document part, and ProcessSDT walks it recursively. For each
 * tagged control, the walk appends a data element to one tree and a matching entry to a template
 * tree, then rewrites the control's dataBinding with an XPath into the data tree and a fresh store
 * item id. ProcessFooterHeaders repeats the walk over headers and footers into the same two trees.
 * Old generated parts are then removed, both trees are saved as new custom XML parts, and the
 * rewritten main part is saved last.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace PrilaNex.net {
  public class WordBinding {
    /// <summary>
    /// w, w15 and w14 cover the WordprocessingML elements the walk reads and writes, and ds covers
    /// the custom XML properties part. d names the generated data tree, t the Repeat and Replace
    /// markers, and temp the template root.
    /// </summary>
    static XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    static XNamespace w15 = "http://schemas.microsoft.com/office/word/2012/wordml";
    static XNamespace w14 = "http://schemas.microsoft.com/office/word/2010/wordml";
    static XNamespace ds = "http://schemas.openxmlformats.org/officeDocument/2006/customXml";
    static XNamespace d = "http://www.prilanex.com/data";
    static XNamespace t = "http://www.prilanex.com/xml-transform";
    static XNamespace temp = "http://www.prilanex.com/template";
    public static void CreateWordFile(String file) {
      using (WordprocessingDocument package = WordprocessingDocument.Open(file, true)) {

        var mainPart = package.MainDocumentPart;
        XElement mainDoc = XElement.Load(mainPart.GetStream(FileMode.Open));
        XElement data = new XElement(d + "Root");
        // The sk prefix declared here is the one the t:Repeat and t:Replace markers get when the
        // template is saved.
        XElement template = new XElement(temp +"Template", 
            new XAttribute(XNamespace.Xmlns + "sk", t)
          );
        XElement root = new XElement(d + "Root");
        template.Add(root);
        SDTType sdttype = SDTType.None;
        // guid is braced and upper-cased ("B" format), and is used both as every binding's
        // storeItemID and as the data part's ds:itemID, which is what ties the bindings to that
        // part. path "/ns0:Root[1]" addresses the d:Root element built above through the ns0
        // mapping each binding declares.
        string error, guid = Guid.NewGuid().ToString("B").ToUpper(), path = "/ns0:Root[1]", preMissingTag = string.Empty;
        // The body is walked first, so body controls come before header and footer controls in
        // both trees.
        bool ok = ProcessSDT(mainDoc, data, root, sdttype, out error, guid, path, ref preMissingTag);
        if (!ok) {
          throw new Exception(error);
        }

        // root, not template, is passed, so header and footer entries land inside the template's
        // d:Root beside the body's entries.
        if (!ProcessFooterHeaders(mainPart, data, root, out error, guid, path)) {
          throw new Exception(error);
        }
        // Delete each of its Custom XML parts; otherwise, they'll be saved when the document is saved.
        var customXmlPartsToDelete = mainPart.CustomXmlParts.Where(p => XElement.Load(p.GetStream(FileMode.Open)).Name.NamespaceName == d.NamespaceName).ToList();
        if (customXmlPartsToDelete.Count > 0)
          mainPart.DeleteParts(customXmlPartsToDelete);

        // Delete each of its Custom XML parts; otherwise, they'll be saved when the document is saved.
        var templateCustomXml = mainPart.CustomXmlParts.Where(p => XElement.Load(p.GetStream(FileMode.Open)).Name.NamespaceName == temp.NamespaceName ).ToList();
        if (templateCustomXml.Count > 0)
          mainPart.DeleteParts(templateCustomXml);

        // Now add a new one, with unique XML.
        var customXmlPart1 = mainPart.AddCustomXmlPart(CustomXmlPartType.CustomXml);
        using (Stream f = customXmlPart1.GetStream(FileMode.Create, FileAccess.ReadWrite))
            data.Save(f);

        using (Stream f = mainPart.AddCustomXmlPart(CustomXmlPartType.CustomXml).GetStream(FileMode.Create, FileAccess.ReadWrite))
          template.Save(f);

        // Now add a new Custom XML Properties part - and do all of this to safeguard against
        // SchemaViolation when opening the document in the Schema-strict Word application.
        var customXmlPropertiesPart1 = customXmlPart1.AddNewPart<CustomXmlPropertiesPart>();
        // The itemID written here equals the storeItemID of every rewritten binding; schemaRefs is
        // left empty.
        XDocument customXmlPropertiesDoc = new XDocument(
          new XElement(ds + "datastoreItem",
            new XAttribute(ds + "itemID", guid),
            new XAttribute(XNamespace.Xmlns + "ds", ds.NamespaceName),
            new XElement(ds + "schemaRefs")
          ));

        using (Stream f = customXmlPropertiesPart1.GetStream(FileMode.Create, FileAccess.ReadWrite))
          customXmlPropertiesDoc.Save(f);

        // Update the Word.

        using (Stream f = mainPart.GetStream(FileMode.Create, FileAccess.Write))
          mainDoc.Save(f);
      }

    }

    /// <summary>
    /// The missing-tag tracker starts empty here and is shared across all headers and footers. The
    /// first header or footer that fails stops the walk, unsaved, and its error is returned.
    /// </summary>
    private static bool ProcessFooterHeaders(MainDocumentPart mainPart, XElement data, XElement template, out string error, string guid, string path) {
      IEnumerable<FooterPart> footers = mainPart.FooterParts;
      IEnumerable<HeaderPart> headers = mainPart.HeaderParts;
      error = "";
      string premissing = string.Empty;
      // Each header is saved right after its own walk succeeds, so a failure in a later part
      // leaves earlier parts already rewritten.
      foreach (var item in headers) {
        XElement headerRoot = XElement.Load(item.GetStream(FileMode.Open));
        if (!ProcessSDT(headerRoot, data, template, SDTType.None, out error, guid, path, ref premissing))
          return false;
        using (Stream f = item.GetStream(FileMode.Create, FileAccess.Write))
          headerRoot.Save(f);
      }
      foreach (var footer in footers) {
        XElement footerRoot = XElement.Load(footer.GetStream(FileMode.Open));
        if (!ProcessSDT(footerRoot, data, template, SDTType.None, out error, guid, path, ref premissing))
          return false;
        using (Stream f = footer.GetStream(FileMode.Create, FileAccess.Write))
          footerRoot.Save(f);
      }
      return true;
    }

    /// <summary>
    /// Walks the direct children of element, handling each w:sdt as a repeating section item, a
    /// tagged repeating section, or a tagged plain control. Any other element is descended into
    /// with an unchanged context. data and template are the current parent nodes, path is the XPath
    /// of the current data parent, and sdtType records the enclosing control kind so invalid
    /// nesting can be rejected. The method stops at the first failure, and several rejections
    /// return false with an empty error.
    /// </summary>
    private static bool ProcessSDT(XElement element, XElement data, XElement template, SDTType sdtType, out string error, string guid, string path, ref string preMissingTag) {
      foreach (XElement item in element.Elements()) {
        if (item.Name == w + "sdt") {
          XElement sdtProperty = item.Element(w + "sdtPr");
          if(sdtProperty == null) {
            error = "";
            return false;
          }

          XElement tag = sdtProperty.Element(w + "tag");
          string tagValue = string.Empty;
          // Every tag seen, nested ones included, overwrites preMissingTag, so the error below
          // names the last tag reached before the untagged control.
          if (tag != null) {
            
              tagValue = preMissingTag = (string)tag.Attribute(w + "val");
          }
          // This check precedes the tag check, so items need no tag, but they are accepted only
          // when walked from inside a repeating section.
          if (sdtProperty.Element(w15 + "repeatingSectionItem") != null) {
            if(sdtType != SDTType.RepeatingSection) {
              error = "";
                return false;
            }
            // The item name is the wrapper's local name minus its last character: for a wrapper
            // d:Rows made from tag Row, each item is d:Row.
            XElement repeatItem = new XElement(d + data.Name.LocalName.Substring(0, data.Name.LocalName.Length - 1));
            data.Add(repeatItem);

            XElement tmpTemplate = new XElement(repeatItem.Name);
            template.Add(tmpTemplate);
            tmpTemplate.SetAttributeValue(t + "Repeat", true);
            if (!ProcessSDT(item, repeatItem, tmpTemplate, SDTType.RepeatingSectionItem, out error, guid, path, ref preMissingTag))
              return false;
            // break leaves the loop after the first item, so later sibling items in the same
            // content add no data or template entries.
            break;
          } else if(tag == null ) {
            // Example: with "Name" as the last tag read, the message is Tag after "Name" is
            // missing in the document template.
            error = (string.IsNullOrEmpty(preMissingTag) ? "First tag" : ("Tag after \"" + preMissingTag + "\"" )) + " is missing in the document template.";
            return false;
          } else {
            var repeatingSection = sdtProperty.Element(w15 + "repeatingSection");
            
            if (repeatingSection != null) {

              // This is a Repeating Section. Add wrapper element.
              if(sdtType != SDTType.None) {
                error = "";
                  return false;
              }
              XElement newData;
              try {
                // A tag value that is not a valid XML local name throws here, and the exception is
                // rethrown with the tag in its message instead of returning false.
                newData = new XElement(d + tagValue + "s");
              } catch (Exception x) {
                throw new Exception (x.Message + "Error in the Tag \"" + tagValue  + "\"");
              }
              data.Add(newData);
              // Remove data binding
              XElement dataBinding = sdtProperty.Element(w15 + "dataBinding");
              if (dataBinding != null) dataBinding.Remove();
              XElement newBinding = new XElement(w15 + "dataBinding");
              XAttribute prefix = new XAttribute(w + "prefixMappings", "xmlns:ns0='http://www.prilanex.com/data' ");
              newBinding.Add(prefix);
              // For tag Row under the root, the binding XPath is /ns0:Root[1]/ns0:Rows[1]/ns0:Row,
              // and nested controls get /ns0:Root[1]/ns0:Rows[1]/ns0:Row[1], so they are relative
              // to the first item.
              string newPath = path + "/ns0:" + tagValue + "s[1]/ns0:" + tagValue;
              XAttribute xpath = new XAttribute(w + "xpath", newPath );

              newBinding.Add(xpath);
              XAttribute insertBinding = new XAttribute(w + "storeItemID", guid );
              
              newBinding.Add(insertBinding);
              repeatingSection.AddBeforeSelf(newBinding);

              XElement repeatItem = new XElement(newData.Name);
              template.Add(repeatItem);
              

              if (!ProcessSDT(item, newData, repeatItem, SDTType.RepeatingSection, out error, guid, newPath + "[1]", ref preMissingTag))
                return false;

            } else {
              XElement newData;
              try {
                newData = new XElement(d + tagValue);
              } catch (Exception x) {
                throw new Exception(x.Message + "Error in the Tag \"" + tagValue + "\"");
              }
              data.Add(newData);
              XElement dataBinding = sdtProperty.Element(w + "dataBinding");
              if (dataBinding != null)
              {
                dataBinding.Remove();
              }

              XElement newBinding = new XElement(w + "dataBinding");
              XAttribute prefix = new XAttribute(w + "prefixMappings", "xmlns:ns0='http://www.prilanex.com/data' ");
              newBinding.Add(prefix);
              // For tag Name under the root, this gives /ns0:Root[1]/ns0:Name[1], which is also
              // passed down as path for nested controls.
              string newPath = path + "/ns0:" + newData.Name.LocalName + "[1]";
              XAttribute xpath = new XAttribute(w + "xpath", newPath);

              newBinding.Add(xpath);
              XAttribute insertBinding = new XAttribute(w + "storeItemID", guid );
              
              newBinding.Add(insertBinding);

              XElement placeHolder = sdtProperty.Element(w + "placeholder");
              XElement cBox = sdtProperty.Element(w14 + "checkbox");
              XElement picture = sdtProperty.Element(w + "picture");
              
              // The binding is placed after the first of placeholder, checkbox or picture found,
              // checked in that order; a control with none of these is rejected with a message
              // naming the tag.
              if (placeHolder != null)
              {
                placeHolder.AddAfterSelf(newBinding);
              }
              else if (cBox != null)
              {
                cBox.AddAfterSelf(newBinding);
              }
              else if (picture != null)
              {
                picture.AddAfterSelf(newBinding);
              }
              else
              {
                error = "Control type of tag " + tagValue + " is not supported. Only Text Content Control, Checkbox Content control, and Picture Content Control are supported";
                return false;
              }
              // Each plain control's template entry holds a t:Replace child, and its nested
              // controls are added beside that child.
              XElement bindItem = new XElement(newData.Name);
              bindItem.Add(new XElement(t + "Replace"));
              template.Add(bindItem);
              // Walking with SDTType.Normal makes any repeating section or item inside a plain
              // control fail.
              if (!ProcessSDT(item, newData, bindItem, SDTType.Normal, out error, guid, newPath, ref preMissingTag))
                return false;
            }
          }
          continue;
        }
        // Paragraphs, tables, runs and sdtContent are searched with the same data, template, path
        // and type, so controls are found at any depth.
        if (!ProcessSDT(item, data, template, sdtType, out error, guid, path, ref preMissingTag))
          return false;
      }
      error = "";
      return true;
    }
    /// <summary>
    /// Adds one custom XML part holding the bytes of fileName, beside any existing parts and
    /// without a properties part.
    /// </summary>
    public static void AddNewPart(string document, string fileName) {
      using (WordprocessingDocument package = WordprocessingDocument.Open(document, true)) {
        CustomXmlPart customXmlPart = package.MainDocumentPart.AddCustomXmlPart(CustomXmlPartType.CustomXml);
        using (FileStream fileStream = new FileStream(fileName, FileMode.Open)) {
          customXmlPart.FeedData(fileStream);
        }
      }
    }
  }
}
