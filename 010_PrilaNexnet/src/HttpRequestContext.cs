using System;
using System.Collections.Generic;
using System.Text;
using PrilaNex.AppModel;
using Excel = Microsoft.Office.Interop.Excel;

namespace PrilaNex.net
{
    /// <summary>
    /// View model of the HttpRequest.SK editor. Its arguments follow the engine's call into
    /// DataFunctions.HttpRequest (method, url, content, header names and values, the file the
    /// response is saved to, the response headers to return):
    /// =HttpRequest.SK(method, url, content, headerNames, headerValues, filePath, responseHeaderNames),
    /// trailing empty arguments left out.
    /// </summary>
    class HttpRequestContext : FunctionContextBase
    {
        public HttpRequestContext(Excel.Range selection, IntPtr formulaNodePtr, bool minimalContext = false)
            : base(selection, formulaNodePtr, minimalContext)
        {
        }

        public static readonly string[] Methods = { "GET", "POST", "PUT", "PATCH", "DELETE", "HEAD" };

        string _Method = "GET";
        public string Method
        {
            get { return _Method; }
            set { _Method = value; RaisePropertyChanged(nameof(Method)); UpdateFormula(); }
        }

        RefEditValue _Url, _Content, _HeaderNames, _HeaderValues, _FilePath, _ResponseHeaderNames;

        public RefEditValue Url { get { return _Url; } set { _Url = value; RaisePropertyChanged(nameof(Url)); UpdateFormula(); } }
        public RefEditValue Content { get { return _Content; } set { _Content = value; RaisePropertyChanged(nameof(Content)); UpdateFormula(); } }
        public RefEditValue HeaderNames { get { return _HeaderNames; } set { _HeaderNames = value; RaisePropertyChanged(nameof(HeaderNames)); UpdateFormula(); } }
        public RefEditValue HeaderValues { get { return _HeaderValues; } set { _HeaderValues = value; RaisePropertyChanged(nameof(HeaderValues)); UpdateFormula(); } }
        public RefEditValue FilePath { get { return _FilePath; } set { _FilePath = value; RaisePropertyChanged(nameof(FilePath)); UpdateFormula(); } }
        public RefEditValue ResponseHeaderNames { get { return _ResponseHeaderNames; } set { _ResponseHeaderNames = value; RaisePropertyChanged(nameof(ResponseHeaderNames)); UpdateFormula(); } }

        protected override void LoadFromSelection(Excel.Range selection)
        {
            _Url = RefEditValue.Empty(this);
            _Content = RefEditValue.Empty(this);
            _HeaderNames = RefEditValue.Empty(this);
            _HeaderValues = RefEditValue.Empty(this);
            _FilePath = RefEditValue.Empty(this);
            _ResponseHeaderNames = RefEditValue.Empty(this);
            UpdateFormula();
        }

        protected override void LoadExistingFormula(LoadFormulaHelper loader)
        {
            _Method = loader.GetScalarArgumentValue(0, out RefEditValue method, typeof(string), false) as string ?? "GET";
            loader.GetRangeArgument(1, out _Url);
            loader.GetRangeArgument(2, out _Content);
            loader.GetRangeArgument(3, out _HeaderNames);
            loader.GetRangeArgument(4, out _HeaderValues);
            loader.GetRangeArgument(5, out _FilePath);
            loader.GetRangeArgument(6, out _ResponseHeaderNames);
            UpdateFormula();
        }

        public override void UpdateFormula()
        {
            if (_Url == null) return;
            var sb = new StringBuilder("=HttpRequest.SK(");
            sb.Append(_Method.AsQuoted()).Append(",");
            sb.Append(_Url.FormulaTextOrQuotedString()).Append(",");
            sb.Append(_Content.FormulaText).Append(",");
            sb.Append(_HeaderNames.FormulaText).Append(",");
            sb.Append(_HeaderValues.FormulaText).Append(",");
            sb.Append(_FilePath.FormulaTextOrQuotedString()).Append(",");
            sb.Append(_ResponseHeaderNames.FormulaText);
            TrimFormula(sb);
            sb.Append(")");
            FormulaText = sb.ToString();
        }

        /// <summary>The response body, and one more row per response header asked for.</summary>
        protected override void GetResultSize(out int height, out int width)
        {
            width = 1;
            height = 1 + ((_ResponseHeaderNames?.EvaluatedValue as Excel.Range)?.Count ?? 0);
        }

        protected override List<KeyValuePair<string, string>> BuildDescriptionOverride()
        {
            return new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>(_Method, _Url?.DisplayText ?? "") };
        }
    }
}
