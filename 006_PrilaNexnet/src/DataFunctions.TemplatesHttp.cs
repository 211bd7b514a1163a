/*
 * Fills document templates and performs HTTP work for a native caller, reading inputs through
 * ExpressionValue wrappers around pointers and sending strings back through StringMarshaler.
 * Public entry points run their work inside Execute, either with error-message and status out
 * parameters or with an args pointer, and results leave lambdas through local variables because
 * out parameters cannot be captured. Word, XHTML and XML templates are filled by
 * ModifyTemplateXml, while HTML templates are parsed with AngleSharp and expanded by
 * ModifyHtmlTemplate through sk:Repeat and sk:Replace markers. The HTTP half downloads files
 * through a shared HttpClient, opens sessions and turns a value table into request content or
 * query strings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;
using DocumentFormat.OpenXml.Packaging;
using PrilaNex.AppModel;

namespace PrilaNex.net
{
	/// <summary>
	/// Methods relating to /data
	/// </summary>
	internal static partial class DataFunctions
	{
		/// <summary>
		/// Replaces the xml values of a word document.
		/// </summary>
		public static ErrorCode ReplaceXmlValues(string wordFilePath, IntPtr valuesPtr, IntPtr staticValsPtr,
			out IntPtr errorMsgPtr, out int errorMsgLength, out int statusCode)
		{
			// Runs two passes over the custom XML parts. The first fills the part whose root is in
			// the template namespace and serializes it into a stream. The second feeds that stream
			// into the part whose root is in the data namespace. The stream must exist before the
			// second pass, and each pass stops at its first match.
			return Execute(out errorMsgPtr, out errorMsgLength, out statusCode, () =>
			{
				//https://stackoverflow.com/a/26887454
				//https://stackoverflow.com/questions/26885398/openxml-and-custom-xml-parts-finding-the-right-one/26887454#26887454
				//https://stackoverflow.com/a/27017894
				//https://stackoverflow.com/a/28398414/1248177
				using (var wordDocument = WordprocessingDocument.Open(wordFilePath, true))
				{
					var mainPart = wordDocument.MainDocumentPart;
					Stream newXmlStream=null;
					foreach (var cxPart in mainPart.CustomXmlParts)
					{
						// Each part is loaded in full only so that its root namespace can be
						// checked.
						var xml = XElement.Load(cxPart.GetStream(FileMode.Open));
						if (xml.Name.NamespaceName.EqualsI("http://www.prilanex.com/template"))
						{
							var values = new ExpressionValue(valuesPtr);
							var staticValues = new ExpressionValue(staticValsPtr);
							ModifyTemplateXml(xml, values, staticValues, XmlTemplateType.Word);
							newXmlStream = new MemoryStream();
							// Only the first child element of the template root is written, so the
							// data part receives that element without the template wrapper.
							xml.Elements().First().Save(newXmlStream);
							// The stream is rewound so that FeedData reads the XML from its start
							// rather than from the end left by Save.
							newXmlStream.Seek(0, SeekOrigin.Begin);
							break;
						}
					}
					foreach (var cxPart in mainPart.CustomXmlParts)
					{
						var xml = XElement.Load(cxPart.GetStream(FileMode.Open));
						if (xml.Name.NamespaceName.EqualsI("http://www.prilanex.com/data"))
						{
							cxPart.FeedData(newXmlStream);
							break;
						}
					}
				}
			});
		}

		/// <summary>
		/// Fills the xhtml template file at the given path with the values and returns the result as a string.
		/// If the path is not an absolute path, it is returned unchanged.
		/// </summary>
		public static ErrorCode XmlToString(
			IntPtr argsPtr,
			string templatePath,
			IntPtr valuesPtr,
			IntPtr staticValsPtr,
			IntPtr resultPtr)
		{
			// The result is preset to the default-value error wrapper, so it keeps that value
			// unless the work below writes a string.
			var result = new ExpressionValue(resultPtr);
			result.SetScalarValue(ErrorTypeMethods.ToErrorWrapper(ErrorType.DefaultValue));
			return Execute(() =>
			{
				// Only text that parses as an absolute URI, such as a rooted file path, is treated
				// as a template file; plain text falls through and is returned as it is.
				if (Uri.TryCreate(templatePath, UriKind.Absolute, out var u))
				{
					var fPath = PrilaNexNative._resolveFilePath(argsPtr, templatePath, FileAccessPurpose.Read);
					if (!File.Exists(fPath))
					{
						var err = StructuredMessage.FilePath(fPath) + " does not exist";
						throw new FunctionStatusException(-107003, err);
					}

					var values = new ExpressionValue(valuesPtr);
					var staticValues = new ExpressionValue(staticValsPtr);
					// With no value sequence and non-array static values there is nothing to
					// substitute, so the file is returned verbatim without being parsed as XML.
					if (values.Sequence == null && !staticValues.IsArray)//there's no replacements, nor elements is repeats, we'll just it the template itself
					{
						result.SetScalarValue(File.ReadAllText(fPath));
						return;
					}


					XElement templateXml;

					// A parse failure becomes status -107005, and the parser's own message is
					// appended.
					try
					{
						templateXml = XElement.Load(fPath);
					}
					catch (Exception ex)
					{
						throw new FunctionStatusException(-107005,
							StructuredMessage.FilePath(fPath) +" must be valid xhtml\n" + ex.Message);
					}

					ModifyTemplateXml(templateXml, values, staticValues, XmlTemplateType.EmailBody);
					result.SetScalarValue(templateXml.ToString());
					return;
				}
				result.SetScalarValue(templatePath);
			}, argsPtr);
		}

		/// <summary>
		/// Export to Xml, not Word.
		/// </summary>
		public static ErrorCode ExportToXml(string templatePath, string resultPath, //this template must be xml, not xhtml
			IntPtr valuesPtr, IntPtr staticValsPtr,
			out IntPtr errorMsgPtr, out int errorMsgLength, out int statusCode)
		{
			return Execute(out errorMsgPtr, out errorMsgLength, out statusCode, () =>
			{
				// The template and result paths are used as given, not resolved through
				// _resolveFilePath, and any load or save exception is left for Execute to handle.
				var doc = XElement.Load(templatePath);
				var values = new ExpressionValue(valuesPtr);
				var staticValues = new ExpressionValue(staticValsPtr);
				ModifyTemplateXml(doc, values, staticValues, XmlTemplateType.XML);
				doc.Save(resultPath);
			});
		}

		/// <summary>
		/// Fills an HTML template, given either as a file (an absolute URI) or as literal markup,
		/// and returns the HTML text or, when toFile is non-zero, the path it was written to.
		/// </summary>
		public static ErrorCode ExportToHtml(
			IntPtr argsPtr,
			string templatePath,
			int toFile, string filePath,
			IntPtr repeatTagsPtr,//each tags corresponds to one values in values
			IntPtr valuesPtr, IntPtr staticValuesPtr,
			IntPtr resultPtr)
		{

			var result = new ExpressionValue(resultPtr);
			result.SetScalarValue(ErrorTypeMethods.ToErrorWrapper(ErrorType.DefaultValue));
			return Execute(() =>
			{
				string templateContent;
				if (Uri.TryCreate(templatePath, UriKind.Absolute, out var u))
				{
					var fPath = PrilaNexNative._resolveFilePath(argsPtr, templatePath,
						FileAccessPurpose.Read);

					if (!File.Exists(fPath))
					{
						var err = StructuredMessage.FilePath(fPath) + " does not exist";
						throw new FunctionStatusException(-141003, err);
					}
					templateContent = File.ReadAllText(fPath);
				}
				else
				{
					templateContent = templatePath;
				}

				IElement wrapper = null;
				var foundActual = false;

				//https://stackoverflow.com/a/48728935/1248177
				var parser = new HtmlParser(new HtmlParserOptions
				{
					OnCreated = (e, p) =>
					{
						if (p.Index < 0)
						{
							if (!foundActual)
							{
								wrapper = e;
							}
						}
						else
						{
							foundActual = true;
						}
					}
				});
				var document = parser.ParseDocument(templateContent);
				ModifyHtmlTemplate(document, parser, repeatTagsPtr, valuesPtr, staticValuesPtr);

				string val;
				// When a wrapper was found, only its inner HTML is returned, so elements created
				// before the first positioned element are left out of the output; otherwise the
				// whole document is serialized.
				if (wrapper == null)
				{
					val = document.ToHtml();
				}
				else
				{
					val = wrapper.InnerHtml;
				}

				if (toFile == 0)
				{
					result.SetScalarValue(val);
					return;
				}

				// filePath may be rewritten here to a generated path, and that caller-visible
				// path, not necessarily the absolute one, is what the result receives.
				var absoluteOutFile = ResolveOutputFileNameOrPath(argsPtr, ref filePath, ".html");
				try
				{
					File.WriteAllText(absoluteOutFile, val);
					result.SetScalarValue(filePath);
				}
				catch (Exception e)
				{
					// A write failure is reported through ReportStatus instead of being thrown, so
					// the result keeps its default-value wrapper.
					ReportStatus(argsPtr, -141005,
						StructuredMessage.FilePath(filePath) + " could not be saved.\n" + e.Message);
				}
			}, argsPtr);
		}

		/// <summary>
		/// Expands an HTML template in place. Static sk:Replace tags outside repeats are filled
		/// first, then each sk:Repeat element is cloned once per value row. The value sequence
		/// holds two halves of stride entries: entry loc is the value table for the repeat at flat
		/// position loc, and entry stride+loc is its table of replace-tag names. For example,
		/// repeat names {"items","rows"} give stride 2, so "rows" reads its values from Sequence[1]
		/// and its names from Sequence[3].
		/// </summary>
		public static void ModifyHtmlTemplate(IDocument template, HtmlParser parser, IntPtr repeatTagsPtr, IntPtr valuesPtr, IntPtr staticValsPtr)
		{
			// Walks up through parent elements and returns true at the first ancestor carrying
			// sk:Repeat; it stops when the parent is not an element, such as the document node.
			bool IsChildOfRepeat(IElement element)
			{
				while (true)
				{
					if (!(element.Parent is IElement parentElement))//has no parent element
					{
						break;
					}
					if (parentElement.HasAttribute("sk:Repeat"))
					{
						return true;
					}
					element = parentElement;
				}
				return false;
			}

			var repeatTags = new ExpressionValue(repeatTagsPtr);
			var replaceTagsLoc = new Dictionary<string, int>(StringComparer.InvariantCultureIgnoreCase);
			// The total cell count of the repeat-name table is the offset of the name tables in
			// the second half of the sequence.
			var strideOfLocs = repeatTags.Rows*repeatTags.Cols;
			for (var i = 0; i < repeatTags.Rows; i++)
			{
				for (var j = 0; j < repeatTags.Cols; j++)
				{
					// A non-array value is read as its scalar for every cell, and non-string or
					// empty cells are skipped. As a worked case, with 3 columns, cell (1,2) maps
					// to 1*3+2 = 5.
					if ((repeatTags.IsArray ? repeatTags.GetArrayCellValue(i, j) : repeatTags.ScalarValue) is string tagName && tagName.Length > 0)
					{
						replaceTagsLoc[tagName] = i * repeatTags.Cols + j; //if there's a contradiction, there shall be two definition. the latter loc shall be loaded
					}
				}
			}

			var evalValues = new ExpressionValue(valuesPtr);
			var staticValues = new ExpressionValue(staticValsPtr);
			var staticSkReplaceTagsLoc = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
			// Static values are used only when they form an array, with row 0 holding tag names
			// and row 1 the matching values; otherwise no static replacement happens.
			if (staticValues.IsArray)
			{
				for (var j = 0; j < staticValues.Cols; j++)
				{
					if (staticValues.GetArrayCellValue(0, j) is string tagName && tagName.Length > 0)
					{
						staticSkReplaceTagsLoc[tagName] = staticValues.GetArrayCellValue(1, j);
					}
				}
			}


			var skRepeatTagsValueNodes = new List<IElement>();
			var matchesContainingSkReplaceTag = new List<IElement>();
			// All elements are scanned in document order. An element carrying sk:Repeat always
			// goes to the repeat list, including nested repeats.
			foreach (var element in template.All)
			{
				if (element.HasAttribute("sk:Repeat"))
				{
					skRepeatTagsValueNodes.Add(element);
				}
				else if (element.TagName.EqualsI("sk:Replace") && !IsChildOfRepeat(element))
				//we don't swap any elements that is not replaced 
				{
					matchesContainingSkReplaceTag.Add(element);
				}
			}
			//first switch static tags
			foreach (var element in matchesContainingSkReplaceTag)
			{
				var tagName = element.GetAttribute("tag");
				// sk:Replace tags whose name has no static value stay in the document unchanged.
				if (staticSkReplaceTagsLoc.TryGetValue(tagName, out var value))
				{
					ModifyTemplate(element, value, ref template, ref parser);
				}
			}
			foreach (var repeatGroup in skRepeatTagsValueNodes)
			{
				var repeatTag = repeatGroup.GetAttribute("sk:Repeat");
				// Repeat elements whose name is not in the repeat-name table are left untouched,
				// sk:Repeat attribute included.
				if (!replaceTagsLoc.TryGetValue(repeatTag, out var repeatLoc))
				//we search repeats from repeatTags, then look if there are any replace tags that matches
				{
					continue;
				}
				var newValues = evalValues.Sequence[repeatLoc];
				var cells = evalValues.Sequence[strideOfLocs + repeatLoc];
				var replaceTagsLocInner = new Dictionary<string, int>(StringComparer.InvariantCultureIgnoreCase);
				for (var i = 0; i < cells.Rows; i++)
				{
					for (var j = 0; j < cells.Cols; j++)
					{
						if ((cells.IsArray ? cells.GetArrayCellValue(i, j) : cells.ScalarValue) is string tagName && tagName.Length > 0)
						{
							replaceTagsLocInner[tagName] = i * cells.Cols + j; //if there's a contradiction, there shall
																						//be two definition. the latter loc shall be loaded
						}
					}
				}

				// A null value table removes the whole repeat element, so nothing from it is
				// output.
				if (newValues.IsNull())//there's no value to repeat
				{
					//we remove it, we don't keep the repeat tags
					repeatGroup.Remove();
					continue;
				}
				var resultElems = new List<INode>();
				//newValues decided the number of Repeat tag here
				for (var i = 0; i < newValues.Rows; i++)
				{//we create new html
					// Each row gets a deep clone, and the marker attribute is stripped so the
					// generated markup does not carry it.
					var cloned = repeatGroup.Clone(true) as IElement;
					Debug.Assert(cloned != null, "cloned != null");
					cloned.RemoveAttribute("sk:Repeat");
					foreach (var currReplace in cloned.GetElementsByTagName("sk:Replace"))
					{
						var tagName = currReplace.GetAttribute("tag");
						if (replaceTagsLocInner.TryGetValue(tagName, out var loc))
						{//each Repeat tag generate a single Values tag that all its Replace tag shall be repalced with the same one
							// loc is the flat position of the tag name in the name table, and it
							// is used as the column of row i in the value table. Replace tags with
							// no mapped name stay inside the clone.
							ModifyTemplate(currReplace, newValues.GetArrayCellValue(i, loc), 
								ref template, ref parser);
						}
					}
					resultElems.Add(cloned);
				}
				//remove this element and insert the content
				repeatGroup.Replace(resultElems.ToArray());
			}
		}

		/// <summary>
		/// Creates the directory part of a path and returns a marshaled error message, which stays
		/// null on success. The "Invalid path" text is used whenever no directory name was
		/// obtained, including when GetDirectoryName itself throws.
		/// </summary>
		public static IntPtr CreateDirectoryForFilePath(string filePath, out int length)
		{
			string errorMessage = null;
			string directory = null;
			try
			{
				directory = Path.GetDirectoryName(filePath);
				Directory.CreateDirectory(directory);
			}
			catch (Exception e)
			{
				errorMessage = (directory == null ? "Invalid path " + filePath : "Could not create directory " + directory) + ". " + e.Message;
			}
			StringMarshaler.SendToNative(errorMessage, out var errorMessagePtr, out length);
			return errorMessagePtr;
		}

		/// <summary>
		/// Resolves an output path in three cases. An empty path becomes a new GUID file name plus
		/// the extension in the temp data folder. A bare name with no slash goes into a fresh GUID
		/// subfolder there, with invalid file-name characters replaced by "_" and no extension
		/// added. A path containing a separator is resolved for writing. In the first two cases
		/// filePath is updated, so the caller gets the generated path.
		/// </summary>
		private static string ResolveOutputFileNameOrPath(IntPtr argsPtr, ref string filePath, string extWithDot)
		{
			string absolutePath;
			var tempDataPath = PrilaNexNative._getTempDataPath();
			if (string.IsNullOrEmpty(filePath))
			{
				filePath = absolutePath = Path.Combine(tempDataPath, Guid.NewGuid().ToString("N") + extWithDot);
			}
			else if (filePath.IndexOfAny(new[] { '\\', '/' }) < 0)
			{
				var directory = Path.Combine(tempDataPath, Guid.NewGuid().ToString("N"));
				Directory.CreateDirectory(directory);
				var fileName = string.Join("_", (filePath ?? "").Split(Path.GetInvalidFileNameChars()));
				filePath = absolutePath = Path.Combine(directory, fileName);
			}
			else
			{
				absolutePath = PrilaNexNative._resolveFilePath(argsPtr, filePath, FileAccessPurpose.Write);
			}
			return absolutePath;
		}

		/// <summary>
		/// Fills each template parameter that has no value from the same-named parameter of the
		/// original message, copying both the value and its type. Any exception falls back to the
		/// raw template text.
		/// </summary>
		public static IntPtr ExpandParameterizedMessage(string templateMessage, string originalMessage, out int length)
		{
			string message;
			try
			{
				var template = new StructuredMessage(templateMessage);
				var originalParameters = new StructuredMessage(originalMessage).Parameters;
				foreach (var param in template.Parameters)
				{
					// Parameters that already have a value keep it and are not overwritten.
					if (param.Value != null)
					{
						continue;
					}
					var originalParameter = originalParameters.FirstOrDefault(p => p.Name.EqualsI(param.Name));
					if (originalParameter != null)
					{
						param.Value = originalParameter.Value;
						param.ValueType = originalParameter.ValueType;
					}
				}
				message = template.Format(default(StructuredMessageFormat));
			}
			catch
			{
				message = templateMessage;
			}
			StringMarshaler.SendToNative(message, out var messagePtr, out length);
			return messagePtr;
		}

		public static ErrorCode DownloadFileOverHttp(string url, string path, out IntPtr finalPathPtr, out int finalPathLength,
			out IntPtr errorMsgPtr, out int errorMsgLength, out int statusCode)
		{
			var finalPathPtrLocal = IntPtr.Zero;
			var finalPathLengthLocal = 0;
			var errorCode = Execute(out errorMsgPtr, out errorMsgLength, out statusCode, () =>
			{
				// The shared client is created lazily, with gzip and deflate decompression, and
				// every later call reuses it.
				if (ConnectionProvider.DefaultHttpClient == null)
				{
					var handler = new HttpClientHandler
					{
						AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
					};
					ConnectionProvider.DefaultHttpClient = new HttpClient(handler);
				}
				var connectionProvider = ConnectionProvider;
				Task<string> downloadTask;
				// Under a SynchronizationContext the download is started on the thread pool, so
				// its continuations do not need the context that GetResult blocks. Without a
				// context the task is started directly.
				if (SynchronizationContext.Current == null)
				{
					downloadTask = DownloadFileOverHttpAsync(connectionProvider, url, path);
				}
				else
				{
					downloadTask = Task.Run(() => DownloadFileOverHttpAsync(connectionProvider, url, path));
				}
				StringMarshaler.SendToNative(downloadTask.GetAwaiter().GetResult(), out finalPathPtrLocal, out finalPathLengthLocal);
			});
			finalPathPtr = finalPathPtrLocal;
			finalPathLength = finalPathLengthLocal;
			return errorCode;
		}

		/// <summary>
		/// Returns true only for 301, 302 and 303; other 3xx codes, such as 307, return false.
		/// </summary>
		private static bool IsRedirected(HttpStatusCode statusCode)
		{
			return statusCode == HttpStatusCode.MovedPermanently
				|| statusCode == HttpStatusCode.Redirect
				|| statusCode == HttpStatusCode.RedirectMethod;
		}

		private static async Task<string> DownloadFileOverHttpAsync(ConnectionProvider connectionProvider, string url, string path)
		{
			try
			{
				var finalPath = path;
				using (var request = new HttpRequestMessage(HttpMethod.Get, url))
				{
					request.Headers.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 (Windows NT 10.0; WOW64; Trident/7.0; MDDSJS; rv:11.0) like Gecko");
					request.Headers.AcceptLanguage.Add(new StringWithQualityHeaderValue("en-US"));
					// ResponseHeadersRead lets the status be checked before the body is read, and
					// the body is then streamed to disk rather than buffered in memory.
					using (var responseMessage = await connectionProvider.DefaultHttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
					{
						if (!responseMessage.IsSuccessStatusCode)
						{
							// An empty reason phrase falls back to the status enum name, and the
							// numeric code is always included in the message.
							var reason = string.IsNullOrEmpty(responseMessage.ReasonPhrase)
								? responseMessage.StatusCode.ToString()
								: responseMessage.ReasonPhrase;
							var message = FormattableString.Invariant(
								$"The url {url} could not be downloaded.\r\nStatus Code {(int)responseMessage.StatusCode}: {reason}");
							throw new FunctionStatusException(-67002, message);
						}

						// With no target path, a fresh GUID folder is made in temp data. The file
						// name comes from, in order, the starred disposition name, the plain
						// disposition name with quotes trimmed, then the last URL segment with
						// slashes stripped. For example, a URL ending in "/files/report.pdf" gives
						// "report.pdf", and one ending in "/dir/" gives "dir".
						if (string.IsNullOrEmpty(path))
						{
							var directory = Path.Combine(PrilaNexNative._getTempDataPath(), Guid.NewGuid().ToString("N"));
							string fileName = null;
							Directory.CreateDirectory(directory);
							var contentDisposition = responseMessage.Content.Headers.ContentDisposition;
							if (!string.IsNullOrEmpty(contentDisposition?.FileNameStar))
							{
								fileName = contentDisposition.FileNameStar;
							}
							else if (!string.IsNullOrEmpty(contentDisposition?.FileName))
							{
								fileName = contentDisposition.FileName.Trim('"');
							}
							else if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
							{
								fileName = Comparisons.RemoveSuffix(Comparisons.RemovePrefix(uri.Segments.LastOrDefault() ?? "", "/"), "/");
							}
							// Invalid characters become "_", and a name that ends up empty is
							// replaced by a GUID.
							fileName = string.Join("_", (fileName ?? "").Split(Path.GetInvalidFileNameChars()));
							if (string.IsNullOrEmpty(fileName))
							{
								fileName = Guid.NewGuid().ToString("N");
							}
							finalPath = Path.Combine(directory, fileName);
						}

						using (var contentStream = await responseMessage.Content.ReadAsStreamAsync().ConfigureAwait(false))
						using (Stream stream = new FileStream(finalPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, true))
						{
							await contentStream.CopyToAsync(stream, 81920, connectionProvider.CancellationToken).ConfigureAwait(false);
						}
					}
				}
				return finalPath;
			}
			catch (Exception ex) when (!(ex is FunctionStatusException))
			{
				var message = "The url " + url + " could not be downloaded to " + StructuredMessage.FilePath(path) + ".\r\n" + ex.Message;
				throw new FunctionStatusException(-67002, message);
			}
		}

		public static ErrorCode HttpStart(string name, out int sessionId, out IntPtr errorMsgPtr, out int errorMsgLength, out int statusCode)
		{
			var sessionIdLocal = 0;
			var errorCode = Execute(out errorMsgPtr, out errorMsgLength, out statusCode, () =>
			{
				sessionIdLocal = ConnectionProvider.CreateHttpSession(name);
			});
			sessionId = sessionIdLocal;
			return errorCode;
		}

		/// <summary>
		/// Comparison ignores case, so "GET" gives false; a null method becomes "" and counts as
		/// having a body.
		/// </summary>
		public static bool HttpMethodHasBody(string method)
		{
			var lowerMethod = method?.ToLowerInvariant() ?? "";
			return !(lowerMethod == "get" || lowerMethod == "head" || lowerMethod == "options" || lowerMethod == "trace");
		}

		/// <summary>
		/// Builds request content from a value table. Type 0, and any bodyless method, reads
		/// key/value rows. Type 1 reads one row of media type, body and encoding. Type 2 builds
		/// multipart rows of name, value and media type. A missing value gives null content. For
		/// bodyless methods the pairs are appended to url, which is why it is passed by ref.
		/// </summary>
		private static HttpContent MakeHttpRequestContent(IntPtr argsPtr, string method, ref string url, int contentType, IntPtr contentValPtr)
		{
			var contentValue = new ExpressionValue(contentValPtr);
			HttpContent content = null;
			var noBody = !HttpMethodHasBody(method);
			if (contentValue.ScalarValue == Type.Missing)
			{
				return content;
			}

			if (contentType == 0 || noBody)
			{
				var pairs = new List<KeyValuePair<string, string>>();
				for (var i = 0; i < contentValue.Rows; i++)
				{
					var key = contentValue.GetArrayCellValue(i, 0) as string;
					var value = contentValue.GetArrayCellValue(i, 1) as string;
					// Rows with an empty key are skipped; a non-string value becomes null.
					if (!string.IsNullOrEmpty(key))
					{
						pairs.Add(new KeyValuePair<string, string>(key, value));
					}
				}
				if (pairs.Count > 0)
				{
					if (noBody)
					{
						// The separator is "?" by default, "" when the query is exactly "?", and
						// "&" when a query already exists. If the URL cannot be parsed, it stays
						// "?".
						var separator = "?";
						try
						{
							var query = new Uri(url).Query;
							if (!string.IsNullOrEmpty(query))
							{
								separator = query == "?" ? "" : "&";
							}
						}
						catch
						{
						}
						var formContent = new FormUrlEncodedContent(pairs);
						Task<string> queryTask;
						// The query text is read on the thread pool under a
						// SynchronizationContext, following the same blocking pattern as the
						// download.
						if (SynchronizationContext.Current == null)
						{
							queryTask = formContent.ReadAsStringAsync();
						}
						else
						{
							queryTask = Task.Run(() => formContent.ReadAsStringAsync());
						}
						var queryString = queryTask.GetAwaiter().GetResult();
						url = url + separator + queryString;
					}
					else
					{
						// WebUtility.UrlEncode turns spaces into "+", and a null value encodes to
						// null, leaving "key=".
						var encodedPairs = pairs.Select(p => WebUtility.UrlEncode(p.Key) + "=" + WebUtility.UrlEncode(p.Value));
						content = new StringContent(string.Join("&", encodedPairs), null, "application/x-www-form-urlencoded");
					}
				}
			}
			else if (contentType == 1)
			{
				var mediaType = contentValue.GetArrayCellValue(0, 0) as string;
				var body = contentValue.GetArrayCellValue(0, 1) as string;
				var encoding = contentValue.GetArrayCellValue(0, 2) as string;
				// An empty media type leaves the content null, so the request is sent without a
				// body.
				if (!string.IsNullOrEmpty(mediaType))
				{
					// A body that parses as an absolute URI is treated as a file, resolved for
					// reading and streamed, and the encoding goes into the Content-Encoding
					// header.
					if (Uri.TryCreate(body, UriKind.Absolute, out _))
					{
						content = new StreamContent(new FileStream(PrilaNexNative._resolveFilePath(argsPtr, body, FileAccessPurpose.Read), FileMode.Open, FileAccess.Read));
						if (!string.IsNullOrEmpty(encoding))
						{
							content.Headers.ContentEncoding.Add(encoding);
						}
					}
					else if (string.IsNullOrEmpty(encoding))
					{
						// Without an encoding, the media type is applied only if it parses;
						// otherwise StringContent keeps its text/plain default.
						content = new StringContent(body);
						if (MediaTypeHeaderValue.TryParse(mediaType, out var parsedMediaType))
						{
							content.Headers.ContentType = parsedMediaType;
						}
					}
					else
					{
						// Encoding.GetEncoding throws for an unknown encoding name.
						content = new StringContent(body, Encoding.GetEncoding(encoding), mediaType);
					}
				}
			}
			else if (contentType == 2)
			{
				var multipartContent = new MultipartFormDataContent();
				for (var i = 0; i < contentValue.Rows; i++)
				{
					var name = contentValue.GetArrayCellValue(i, 0) as string;
					var value = contentValue.GetArrayCellValue(i, 1) as string ?? "";
					var partMediaType = contentValue.GetArrayCellValue(i, 2) as string;
					if (string.IsNullOrEmpty(name))
					{
						continue;
					}
					// Values that parse as absolute URIs are attached as files named by their last
					// path part, and other values become string parts. In both cases a part media
					// type is applied only when it parses.
					if (Uri.TryCreate(value, UriKind.Absolute, out _))
					{
						var fileContent = new StreamContent(new FileStream(PrilaNexNative._resolveFilePath(argsPtr, value, FileAccessPurpose.Read), FileMode.Open, FileAccess.Read));
						if (MediaTypeHeaderValue.TryParse(partMediaType, out var fileMediaType))
						{
							fileContent.Headers.ContentType = fileMediaType;
						}
						multipartContent.Add(fileContent, name, Path.GetFileName(value));
					}
					else
					{
						var stringContent = new StringContent(value);
						if (MediaTypeHeaderValue.TryParse(partMediaType, out var stringMediaType))
						{
							stringContent.Headers.ContentType = stringMediaType;
						}
						multipartContent.Add(stringContent, name);
					}
				}
				content = multipartContent;
			}
			return content;
		}
	}
}
