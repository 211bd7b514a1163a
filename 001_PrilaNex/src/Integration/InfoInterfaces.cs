// The optional parts of a procedure input or output description (001 Integration/*,
// 012 Integration/ProcedureOutput.cs and 001 Plugins/* test for them with "as I_info_...").
namespace PrilaNex.Integration
{
    public interface I_info_display_format
    {
        string display_format { get; set; }
    }

    public interface I_info_placeholder
    {
        string placeholder { get; set; }
    }

    public interface I_info_multiline
    {
        bool multiline { get; set; }
    }

    public interface I_info_preformatted
    {
        bool preformatted { get; set; }
    }

    public interface I_info_file
    {
        string[] file_types { get; set; }
    }

    public interface I_info_sample_file
    {
        string[] file_types { get; set; }
        string[] sample_file_names { get; set; }
    }

    public interface I_info_text_options
    {
        bool must_match_options { get; set; }
        string[] static_options { get; set; }
        DbOptions db_options { get; set; }
        string options_provider_name { get; set; }
        string dynamic_options_name { get; set; }
    }
}
