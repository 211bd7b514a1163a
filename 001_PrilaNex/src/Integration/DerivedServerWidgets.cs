/*
 * Models a page description as a tree of JSON-serializable widgets and layouts, each built on an
 * abstract base whose concrete subclass is chosen by a "type" string. Each base constructor stores
 * the runtime class name in type, and each Create factory maps that same name back to a new
 * instance, so the strings in Create must match the class names exactly. Composite widgets such as
 * RootWidget, MainAreaWidget, ActionsWidget and RunDetailsWidget hold children in typed properties
 * or string-keyed dictionaries, plus a WidgetsLayout to arrange them. Layouts list their entries
 * only as strings and never nest widget objects.
 */
using Newtonsoft.Json;
using PrilaNex.AppModel;
using System;
using System.Collections.Generic;

namespace PrilaNex.Integration
{
    /// <summary>
    /// The converter attribute is given the "type" property name and the Create method name, and
    /// null-valued properties are dropped when Json.NET writes this class.
    /// </summary>
    [JsonConverter(typeof(CSharpDiscUnionJsonConverter<WidgetsLayout, string>), "type", "Create")]
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public abstract class WidgetsLayout
    {
        /// <summary>
        /// GetType().Name gives a StackLayout instance the type "StackLayout" without any subclass
        /// passing a value, so renaming a subclass changes its serialized type and the matching
        /// case in Create must change with it.
        /// </summary>
        protected WidgetsLayout()
        {
            type = GetType().Name;
        }
        /// <summary>
        /// Order int.MinValue writes type ahead of every other property.
        /// </summary>
        [JsonProperty(Order=int.MinValue)]
        public string type { get; set; }

        /// <summary>
        /// Each case string equals the class name that the constructor writes into type, so a
        /// layout written by this code maps back to the same class. Any other string, including
        /// null (which the message shows as empty), reaches the default branch and throws
        /// NotImplementedException.
        /// </summary>
        public static WidgetsLayout Create(string type)
        {
            switch (type)
            {
                case "StackLayout":
                    return new StackLayout();
                case "WrapLayout":
                    return new WrapLayout();
                case "ColumnLayout":
                    return new ColumnLayout();
                case "RowLayout":
                    return new RowLayout();
                case "SplitLayout":
                    return new SplitLayout();
                case "ClipLayout":
                    return new ClipLayout();
                case "FormLayout":
                    return new FormLayout();
                default:
                    throw new NotImplementedException("Construction of class " + type + " is not implemented");
            }
        }
    }

    /// <summary>
    /// Entries here and in the other layouts are plain strings, so reading a layout creates no
    /// widget objects.
    /// </summary>
    public class StackLayout : WidgetsLayout
    {
        public string[] widgets { get; set; }
        public string h_align_items { get; set; }
        public string gap { get; set; }
    }

    public class WrapLayout : WidgetsLayout
    {
        public string[] widgets_start { get; set; }
        public string[] widgets_end { get; set; }
        public string v_align_items { get; set; }
        public string gap { get; set; }
    }

    /// <summary>
    /// Entries are split into a start list, a single fill entry and an end list, with h_align_items
    /// for alignment across the column.
    /// </summary>
    public class ColumnLayout : WidgetsLayout
    {
        public string[] widgets_start { get; set; }
        public string widget_fill { get; set; }
        public string[] widgets_end { get; set; }
        public string h_align_items { get; set; }
        public string gap { get; set; }

    }

    /// <summary>
    /// Same shape as ColumnLayout, but v_align_items takes the place of h_align_items.
    /// </summary>
    public class RowLayout : WidgetsLayout
    {
        public string[] widgets_start { get; set; }
        public string widget_fill { get; set; }
        public string[] widgets_end { get; set; }
        public string v_align_items { get; set; }
        public string gap { get; set; }
    }

    /// <summary>
    /// Unlike the list-based layouts, takes exactly one entry for each side instead of arrays.
    /// </summary>
    public class SplitLayout : WidgetsLayout
    {
        public string widget_start { get; set; }
        public string widget_end { get; set; }
        public string orientation { get; set; }
        public string resize { get; set; }
        public string initial_size { get; set; }
    }

    public class ClipLayout : WidgetsLayout
    {
        public string[] widgets { get; set; }
        public string v_align_items { get; set; }
        public string gap { get; set; }
    }

    public class FormLayout : WidgetsLayout
    {
        public string[] widgets { get; set; }
        public string gap { get; set; }
    }

    /// <summary>
    /// Same arrangement as WidgetsLayout: the converter is given "type" and Create, and null
    /// properties are left out when writing.
    /// </summary>
    [JsonConverter(typeof(CSharpDiscUnionJsonConverter<PageWidget, string>), "type", "Create")]
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public abstract class PageWidget
    {
        /// <summary>
        /// Sets type to the concrete class name, so subclasses that have no explicit constructor
        /// still get a correct type through the implicit one.
        /// </summary>
        protected PageWidget()
        {
            type = GetType().Name;
        }

        /// <summary>
        /// Has one case for every concrete widget class in this file. The abstract Button has no
        /// case. A new PageWidget subclass needs a case spelled exactly like its class name, or
        /// reading it back throws NotImplementedException.
        /// </summary>
        public static PageWidget Create(string type)
        {
            switch (type)
            {
                case "ViewDraftsWidget":
                    return new ViewDraftsWidget();
                case "CancelButton":
                    return new CancelButton();
                case "RetryButton":
                    return new RetryButton();
                case "EditInputsButton":
                    return new EditInputsButton();
                case "NewInputsButton":
                    return new NewInputsButton();
                case "ShowInListButton":
                    return new ShowInListButton();
                case "RunDetailsTitleWidget":
                    return new RunDetailsTitleWidget();
                case "RunStatusWidget":
                    return new RunStatusWidget();
                case "RunDetailsDateWidget":
                    return new RunDetailsDateWidget();
                case "RunDetailsUserWidget":
                    return new RunDetailsUserWidget();
                case "RunDetailsWidget":
                    return new RunDetailsWidget();
                case "RunLogEntriesWidget":
                    return new RunLogEntriesWidget();
                case "InputWidget":
                    return new InputWidget();
                case "OutputWidget":
                    return new OutputWidget();
                case "TextWidget":
                    return new TextWidget();
                case "ActionButton":
                    return new ActionButton();
                case "InputsWidget":
                    return new InputsWidget();
                case "OutputsWidget":
                    return new OutputsWidget();
                case "SentEmailsWidget":
                    return new SentEmailsWidget();
                case "MainAreaWidget":
                    return new MainAreaWidget();
                case "ApprovalStatusWidget":
                    return new ApprovalStatusWidget();
                case "ClearInputsButton":
                    return new ClearInputsButton();
                case "RunButton":
                    return new RunButton();
                case "RejectButton":
                    return new RejectButton();
                case "SaveDraftButton":
                    return new SaveDraftButton();
                case "ActionsWidget":
                    return new ActionsWidget();
                case "ContainerWidget":
                    return new ContainerWidget();
                case "RootWidget":
                    return new RootWidget();
                default:
                    throw new NotImplementedException("Construction of class " + type + " is not implemented");
            }
        }

        [JsonProperty(Order = int.MinValue)]
        public string type { get; set; }
        /// <summary>
        /// Order int.MinValue + 1 places name directly after type and before all other properties.
        /// </summary>
        [JsonProperty(Order = int.MinValue + 1)]
        public string name { get; set; }
        // null means true
        public bool? visible { get; set; }
        // comma separated list of CSS classes. It is also possible to use '*' to suppress all default styles.
        public string disable_default_styles { get; set; }
        /// <summary>
        /// Values are typed as object, so nested JSON read into them is not turned into the widget
        /// or layout classes here.
        /// </summary>
        public Dictionary<string, object> properties { get; set; }
    }

    /// <summary>
    /// Base for every button kind, adding label and size. Because it is abstract, PageWidget.Create
    /// never returns it, only its concrete subclasses.
    /// </summary>
    public abstract class Button : PageWidget
    {
        // Optional. If not explicitly provided, a default will be provided by the UI depending on the type of button.
        public string label { get; set; }
        // null means default size
        public string size { get; set; }

        protected Button() : base()
        {
        }
    }

    public class ViewDraftsWidget : PageWidget
    {
        public ViewDraftsWidget() : base() { }
    }

    public class CancelButton : Button
    {
        public CancelButton() : base() { }
    }

    public class RetryButton : Button
    {
        public RetryButton() : base() { }
    }

    public class EditInputsButton : Button
    {
        public EditInputsButton() : base() { }
    }

    public class NewInputsButton : Button
    {
        public NewInputsButton() : base() { }
    }

    public class ShowInListButton : Button
    {
        public ShowInListButton() : base() { }
    }

    public class RunDetailsTitleWidget : PageWidget
    {
        public RunDetailsTitleWidget() : base() { }
    }

    public class RunStatusWidget : PageWidget
    {
        public RunStatusWidget() : base() { }
    }

    public class RunDetailsDateWidget : PageWidget
    {
        public RunDetailsDateWidget() : base() { }
    }

    public class RunDetailsUserWidget : PageWidget
    {
        public RunDetailsUserWidget() : base() { }
    }

    /// <summary>
    /// Each run-detail part sits in its own typed property instead of a dictionary, so each part
    /// appears at most once. layout arranges them.
    /// </summary>
    public class RunDetailsWidget : PageWidget
    {
        public RunDetailsTitleWidget title { get; set; }
        public RunStatusWidget status { get; set; }
        public RunDetailsDateWidget date { get; set; }
        public RunDetailsUserWidget user { get; set; }
        public CancelButton cancel_button { get; set; }
        public RetryButton retry_button { get; set; }
        public EditInputsButton edit_inputs_button { get; set; }
        public NewInputsButton new_inputs_button { get; set; }
        public ShowInListButton show_in_list_button { get; set; }
        public WidgetsLayout layout { get; set; }
    }

    public class RunLogEntriesWidget : PageWidget
    {
        public RunLogEntriesWidget() : base() { }
    }

    /// <summary>
    /// Has no explicit constructor, but the implicit parameterless one still runs PageWidget's, so
    /// type becomes "InputWidget".
    /// </summary>
    public class InputWidget : PageWidget
    {
        public string label_position { get; set; }
        /// <summary>
        /// Nullable, so an unset value is omitted from the JSON rather than written as false.
        /// </summary>
        public bool? show_label { get; set; }
    }

    public class OutputWidget : PageWidget
    {
        public string label_position { get; set; }
        public bool? show_label { get; set; }

    }

    public class TextWidget : PageWidget
    {
        public string content { get; set; }

        public string color { get; set; }
        public string background_color { get; set; }
    }

    public class ActionButton : Button
    {
        public ActionButton() : base() { }
    }

    public class InputsWidget : PageWidget
    {
        /// <summary>
        /// Per-input widgets keyed by string, with layout arranging those entries.
        /// </summary>
        public Dictionary<string, InputWidget> widgets { get; set; }
        public WidgetsLayout layout { get; set; }
    }

    public class OutputsWidget : PageWidget
    {
        /// <summary>
        /// The sent-emails widget has its own slot beside the widgets dictionary of individual
        /// outputs.
        /// </summary>
        public SentEmailsWidget sent_emails { get; set; }
        public Dictionary<string, OutputWidget> widgets { get; set; }
        public WidgetsLayout layout { get; set; }
    }

    public class MainAreaWidget : PageWidget
    {
        public InputsWidget inputs { get; set; }
        public OutputsWidget outputs { get; set; }
        public WidgetsLayout layout { get; set; }
    }

    public class SentEmailsWidget : PageWidget
    {
        public SentEmailsWidget() : base() { }
    }

    public class ApprovalStatusWidget : PageWidget
    {
        public ApprovalStatusWidget() : base() { }
    }

    public class ClearInputsButton : Button
    {
        public ClearInputsButton() : base() { }
    }

    public class RunButton : Button
    {
        public RunButton() : base() { }
    }

    public class RejectButton : Button
    {
        public RejectButton() : base() { }
    }

    public class SaveDraftButton : Button
    {
        public SaveDraftButton() : base() { }
    }

    public class ActionsWidget : PageWidget
    {
        public ClearInputsButton clear_inputs_button { get; set; }
        public RunButton run_button { get; set; }
        public RejectButton reject_button { get; set; }
        public SaveDraftButton save_draft_button { get; set; }
        public WidgetsLayout layout { get; set; }
    }

    public class ContainerWidget : PageWidget
    {
        public WidgetsLayout layout { get; set; }
    }

    /// <summary>
    /// Top of the tree. Fixed slots hold the standard sections, while widgets holds additional
    /// PageWidget instances of any subclass under string keys. layout arranges them all.
    /// </summary>
    public class RootWidget : PageWidget
    {
        public ViewDraftsWidget view_drafts { get; set; }
        public RunDetailsWidget run_details { get; set; }
        public RunLogEntriesWidget run_log_entries { get; set; }
        public MainAreaWidget main_area { get; set; }
        public ApprovalStatusWidget approval_status { get; set; }
        public ActionsWidget actions { get; set; }
        public Dictionary<string, PageWidget> widgets { get; set; }
        public WidgetsLayout layout { get; set; }
    }

}
