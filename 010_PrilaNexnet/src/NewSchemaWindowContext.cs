using System.Windows;
using PrilaNex.AppModel;

namespace PrilaNex.net
{
	/// <summary>
	/// View model of the window that creates a new schema.
	/// </summary>
	class NewSchemaWindowContext : WindowContext
	{
		public NewSchemaWindowContext()
		{
			CreateCommand = new DelegateCommand(OnCreateCommandExecuted);
		}

        /// <summary>
        /// Get or set the Name entered to create the schema with
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Get or set the display name entered to create the schema with
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Command that creates the schema and, on success, raises CanceledEvent to close the window.
        /// </summary>
        public DelegateCommand CreateCommand { get; }

		async void OnCreateCommandExecuted(DelegateCommand command)
        {
            if (string.IsNullOrEmpty(Name))
            {
                PrilaNexRibbon.ShowErrorMessage("Please enter a name.");
                return;
            }

            // Name must be letters, digits or underscore only; anything else is rejected here so
            // the server is never called.
            if (!System.Text.RegularExpressions.Regex.IsMatch(Name, "^[a-zA-Z0-9_]+$") )
            {
                //do not connect do the server, seeing that the script will fail anyway
                PrilaNexRibbon.ShowErrorMessage("Name should contain only letters, numbers or underscore.");
                return;
            }

            if (string.IsNullOrWhiteSpace(DisplayName))
            {
                PrilaNexRibbon.ShowErrorMessage("Please enter a valid display name.");
                return;
            }

            // InProgress is set before the await and cleared after it, so the bound UI can show
            // that the call is running.
            InProgress = true;
            ApiResult<ActivitySchema> resp = await WebApiClient.CreateSchemaAsync(Name, DisplayName);
            InProgress = false;
            
            // A null Result means failure; the server message is shown if there is one, otherwise
            // a generic one, and the window stays open.
            if(resp.Result == null)
            {
                PrilaNexRibbon.ShowErrorMessage(resp.Message ?? "Failed to create schema");
                return;
            }
            
            // Success closes the window through the cancel path, as there is no separate close
            // event.
            RaiseCanceled();
        }

		bool _InProgress = false;
		public bool InProgress { get { return _InProgress; } set { _InProgress = value; RaisePropertyChanged("InProgress"); } }
	}
}
