/*
 * View model for the licence window: it loads licence details from LicenseManager, derives a
 * status message and validity flag, and exposes commands for online activation, offline request
 * links and loading a licence file. RefreshDetails fills the backing fields directly and then
 * raises change notifications, so it runs on construction and again after every activation
 * attempt. Online activation runs LicenseManager._activate on a pool thread and returns to the UI
 * dispatcher, while loading a licence file runs on the UI thread; both paths finish in
 * OnActivationComplete, which treats a null or empty result as success.
 */
using PrilaNex.AppModel;
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.IO;
using System.Text;
using SYSTEM = System.Environment;
using GOSSIP = PrilaNex.net.Logger;
using System.Windows.Forms;

namespace PrilaNex.net
{
	internal class LicenseContext : WindowContext
	{
		public const string RegNameProperty = "RegName";
		private string _RegName;

		public const string OrgProperty = "Org";
		private string _Org;

		public const string JobTitleProperty = "JobTitle";
		private string _JobTitle;

		public const string IndustryProperty = "Industry";
		private string _Industry;

		public const string CityProperty = "City";
		private string _City;

		public const string CountryProperty = "Country";
		private string _Country;

		public const string SkuProperty = "Sku";
		private SKU _Sku;

		public const string EmailProperty = "Email";
		private string _Email;

		public const string Email2Property = "Email2";
		private string _Email2;

		public const string ActivationKeyProperty = "ActivationKey";
		private string _ActivationKey;

		/// <summary>
		/// Date parts filled by LicenseManager._getDetails; RefreshDetails and OnActivationComplete
		/// build a DateTime from them for expiry checks, so together they must form a valid date.
		/// </summary>
		int _validityDay;
		int _validityMonth;
		int _validityYear;

		public const string ValidityProperty = "Validity";
		private string _Validity;

		public const string StatusMessageProperty = "StatusMessage";
		private string _StatusMessage;

		public const string IsReadOnlyProperty = "IsReadOnly";
		/// <summary>
		/// Starts true so fields are locked until RefreshDetails finds no Validity or the Change
		/// command unlocks them.
		/// </summary>
		private bool _IsReadOnly = true;
		private bool _IsActivatingTrial;

		public const string IsPendingResponseProperty = "IsPendingResponse";
		private bool _IsPendingResponse;

		public LicenseContext()
		{
			// Runs before the commands are created, so the initial state is already complete when
			// the window binds.
			RefreshDetails();

			ActivateCommand = new DelegateCommand(OnActivateCommandExecuted);
			ChangeCommand = new DelegateCommand(OnChangeCommandExecuted);
			SaveRequestCommand = new DelegateCommand(OnSaveRequestCommandExecuted);
			LoadLicenseCommand = new DelegateCommand(OnLoadLicenseCommandExecuted);
		}

		private void RefreshDetails()
		{
			// Locks the form first; only the unregistered branch below unlocks it again.
			IsReadOnly = true;
			// The out parameters write the backing fields directly and bypass the setters, which
			// is why each property is raised by hand below; Email2 and IsLicenseValid are not
			// raised.
			LicenseManager._getDetails(out _Validity, out _validityDay, out _validityMonth, out _validityYear, out _RegName, out _Email, out _Org, out _JobTitle, out _Industry, out _City, out _Country, out _Sku, out _ActivationKey);
			if (_ActivationKey == null)
				_ActivationKey = string.Empty;

			// A 25-character key is shown as five groups of five, e.g. "ABCDEFGHIJ..." becomes
			// "ABCDE - FGHIJ - ...". Validate and the activation paths strip spaces and dashes to
			// get back the 25 characters.
			if (_ActivationKey.Length == 25)
				_ActivationKey = string.Join(" - ", Enumerable.Range(0, 5).Select(i => _ActivationKey.Substring(i * 5, 5)));

			RaisePropertyChanged(ValidityProperty);
			RaisePropertyChanged(RegNameProperty);
			RaisePropertyChanged(EmailProperty);
			RaisePropertyChanged(OrgProperty);
			RaisePropertyChanged(JobTitleProperty);
			RaisePropertyChanged(IndustryProperty);
			RaisePropertyChanged(CityProperty);
			RaisePropertyChanged(CountryProperty);
			RaisePropertyChanged(SkuProperty);
			RaisePropertyChanged(ActivationKeyProperty);
			RaisePropertyChanged("IsActivatingTrial");

			// An empty Validity means no licence is stored: the form becomes editable and
			// activation requests a trial, with no key.
			if (string.IsNullOrEmpty(Validity))
			{
				this.IsLicenseValid = false;
				StatusMessage = "PrilaNex needs to be registered. Enter the details below and click on Activate.";
				IsActivatingTrial = true;
				this.IsReadOnly = false;
			}
			else
			{
				IsActivatingTrial = false;

				// A perpetual licence returns before the date parts are used.
				if (Sku == SKU.Perpetual)
				{
					StatusMessage = "Registered version. Perpetual License.";
					this.IsLicenseValid = true;
					return;
				}

				var dt = new DateTime(_validityYear, _validityMonth, _validityDay);
				if (Sku == SKU.Trial)
				{
					if (DateTime.Now > dt)
					{
						StatusMessage = "Trial Version expired on " + Validity;
						this.IsLicenseValid = false;
					}
					else
					{
						// The remaining days are rounded down: an end date 10.75 days away gives
						// Floor(10.75) = 10, shown as "10 days".
						StatusMessage = "Trial Version. Trial ends in " + Convert.ToInt16(Math.Floor((dt - System.DateTime.Now).TotalDays)).ToString() + " days";
						this.IsLicenseValid = true;
					}
				}
				else
				{
					if (DateTime.Now > dt)
					{
						StatusMessage = "Registered version expired on " + Validity;
						this.IsLicenseValid = false;
					}
					else
					{
						StatusMessage = "Registered version. License expires in " + Convert.ToInt16(Math.Floor((dt - DateTime.Now).TotalDays)).ToString() + " days";
						this.IsLicenseValid = true;
					}
				}
			}
		}

		#region Property
		public string RegName
		{
			get { return _RegName; }
			set
			{
				_RegName = value;
				RaisePropertyChanged(RegNameProperty);
			}
		}

		public string Org
		{
			get { return _Org; }
			set
			{
				_Org = value;
				RaisePropertyChanged(OrgProperty);
			}
		}

		public string JobTitle
		{
			get { return _JobTitle; }
			set
			{
				_JobTitle = value;
				RaisePropertyChanged(JobTitleProperty);
			}
		}

		public string Industry
		{
			get { return _Industry; }
			set
			{
				_Industry = value;
				RaisePropertyChanged(IndustryProperty);
			}
		}

		public string City
		{
			get { return _City; }
			set
			{
				_City = value;
				RaisePropertyChanged(CityProperty);
			}
		}

		public string Country
		{
			get { return _Country; }
			set
			{
				_Country = value;
				RaisePropertyChanged(CountryProperty);
			}
		}

		public SKU Sku
		{
			get { return _Sku; }
			set
			{
				_Sku = value;
				RaisePropertyChanged(SkuProperty);
			}
		}

		public string Email
		{
			get { return _Email; }
			set
			{
				_Email = value;
				RaisePropertyChanged(EmailProperty);
			}
		}

		public string Email2
		{
			get { return _Email2; }
			set
			{
				_Email2 = value;
				RaisePropertyChanged(Email2Property);
			}
		}

		private static System.Text.RegularExpressions.Regex emailRegex = new System.Text.RegularExpressions.Regex(@"^[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,4}$");

		public string ActivationKey
		{
			get
			{
				// While the form is editable in trial mode, the placeholder text is shown instead
				// of the stored key; the stored _ActivationKey does not change.
				return IsReadOnly || !IsActivatingTrial ? _ActivationKey : "will be auto-generated";
			}
			set
			{
				_ActivationKey = value;
				RaisePropertyChanged(ActivationKeyProperty);
			}
		}

		/// <summary>
		/// Set only inside RefreshDetails and raises no change notification.
		/// </summary>
		public bool IsLicenseValid { get; private set; }

		public string Validity
		{
			get { return _Validity; }
			set
			{
				_Validity = value;
				RaisePropertyChanged(ValidityProperty);
			}
		}

		public string StatusMessage
		{
			get { return _StatusMessage; }
			private set
			{
				_StatusMessage = value;
				RaisePropertyChanged(StatusMessageProperty);
			}
		}

		/// <summary>
		/// ActivationKey and ActivateCommandText both read this flag, so they are re-raised
		/// whenever it changes.
		/// </summary>
		public bool IsReadOnly
		{
			get { return _IsReadOnly; }
			private set
			{
				_IsReadOnly = value;
				RaisePropertyChanged(IsReadOnlyProperty);
				RaisePropertyChanged(ActivationKeyProperty);
				RaisePropertyChanged("ActivateCommandText");
			}
		}

		public bool IsActivatingTrial
		{
			get { return _IsActivatingTrial; }
			set
			{
				_IsActivatingTrial = value;
				RaisePropertyChanged("IsActivatingTrial");
				RaisePropertyChanged(ActivationKeyProperty);
			}
		}

		public string ActivateCommandText
		{
			get { return IsReadOnly ? "Renew" : "Activate"; }
		}

		/// <summary>
		/// While true, TryCancelOverride refuses to close the window, so an activation result
		/// always reaches a live context.
		/// </summary>
		public bool IsPendingResponse
		{
			get { return _IsPendingResponse; }
			private set
			{
				_IsPendingResponse = value;
				RaisePropertyChanged(IsPendingResponseProperty);
			}
		}
		#endregion

		#region Commands
		public DelegateCommand ChangeCommand { get; private set; }    
		/// <summary>
		/// Copying Email into Email2 makes the confirmation check in Validate pass until the user
		/// edits one of them.
		/// </summary>
		void OnChangeCommandExecuted(DelegateCommand command)
		{
			Email2 = Email.ToString();
			IsReadOnly = false;
		}

		/// <summary>
		/// Shows a message box and returns false at the first failed check. The email format and
		/// confirmation are checked only while editable. The key must have exactly 25 characters
		/// once spaces, hyphens and en dashes are removed, unless a trial is being activated.
		/// </summary>
		bool Validate()
		{
			if (string.IsNullOrEmpty(RegName) || string.IsNullOrEmpty(Email))
			{
				System.Windows.MessageBox.Show("Please fill in all required fields");
				return false;
			}

			if (!IsReadOnly)
			{
				if (!emailRegex.IsMatch(Email))
				{
					System.Windows.MessageBox.Show("Please enter a valid email address.");
					return false;
				}
				if (Email != Email2)
				{
					System.Windows.MessageBox.Show("Please re-check your email address.");
					return false;
				}
			}

			if (!IsActivatingTrial && _ActivationKey.Replace(" ", "").Replace("-", "").Replace("–", "").Length != 25)
			{
				System.Windows.MessageBox.Show("The key provided is invalid.");
				return false;
			}

			return true;
		}

		public DelegateCommand ActivateCommand { get; private set; }
		void OnActivateCommandExecuted(DelegateCommand command)
		{
			if (!Validate())
				return;

			// Captured on the UI thread before the work item is queued, so the result can be
			// marshalled back to it.
			var dispatcher = Dispatcher.CurrentDispatcher;
			IsPendingResponse = true;

			ThreadPool.QueueUserWorkItem(_ =>
			{
				// Runs on a pool thread and reads the bound properties from there; a trial sends
				// an empty key.
				var k = (IsActivatingTrial ? string.Empty : _ActivationKey);
				var result = LicenseManager._activate(RegName, Email, Org, JobTitle, Industry, City, Country,
					k.Replace(" ", "").Replace("-", "").Replace("–", "")
						);
				// BeginInvoke queues OnActivationComplete on the UI thread, where
				// IsPendingResponse is cleared.
				dispatcher.BeginInvoke(new Action<string>(OnActivationComplete), result);
			});
		}

		protected override bool TryCancelOverride()
		{
			return !IsPendingResponse;
		}

		void OnActivationComplete(string error)
		{
			IsPendingResponse = false;
			if (string.IsNullOrEmpty(error))
			{
				//If Activation Success
				this.RefreshDetails();

				// Re-checks expiry with the refreshed date parts: perpetual or future-dated counts
				// as success, and otherwise the message depends on whether the SKU is a trial.
				if (Sku == SKU.Perpetual || DateTime.Now < new DateTime(_validityYear, _validityMonth, _validityDay))
				{
					PrilaNexRibbon.ShowMessage("PrilaNex was registered successfully!");
				}
				else if (Sku == SKU.Trial)
				{
					PrilaNexRibbon.ShowErrorMessage("The trial period has expired. To continue using PrilaNex, please visit https://www.vendor-portal.example and purchase a license or request an extension.");
				}
				else
				{
					PrilaNexRibbon.ShowErrorMessage("The license for the provided key has expired and must be renewed before re-activation. Please visit https://www.vendor-portal.example to request a renewal.");
				}
			}
			else
			{
				//If Failure
				PrilaNexRibbon.ShowErrorMessage(error);
			}
		}

		public DelegateCommand SaveRequestCommand { get; private set; }
		void OnSaveRequestCommandExecuted(DelegateCommand command)
		{
			if (!Validate())
				return;
			var k = IsActivatingTrial ? string.Empty : _ActivationKey;
			k = k.Replace(" ", "").Replace("-", "").Replace("–", "");
			int isPis;
			// isPis is reduced to a single bool in the request payload.
			var machineId = LicenseManager._getIdentifier(out isPis);
			var ms = new MemoryStream();
			// Payload layout: a version byte of 1, then seven strings, each with BinaryWriter's
			// length prefix and UTF-8 bytes, then a one-byte bool and the stripped key. Every
			// string must be non-null, because BinaryWriter.Write(string) throws on null.
			using (var bw = new BinaryWriter(ms, new System.Text.UTF8Encoding(false)))
			{
				bw.Write((byte)1); //Version
				bw.Write(this.RegName);
				bw.Write(Email);
				bw.Write(Org);
				bw.Write(JobTitle);
				bw.Write(Industry);
				bw.Write(City);
				bw.Write(Country);
				bw.Write(isPis != 0);
				bw.Write(k);
			}

			// Disposing the writer closed the MemoryStream, but ToArray still returns its
			// contents.
			var b64 = Convert.ToBase64String(ms.ToArray());

			// The machine id and the Base64 payload are both escaped because Base64 can contain
			// '+', '/' and '='.
			var url = "https://vendor-portal.example/api/license/activate?id=" + Uri.EscapeDataString(machineId) + "&info=" + Uri.EscapeDataString(b64) + "&format=2";
			GOSSIP.LogMessage(LogSeverity.Information, "Copying offline activation link to clipboard." + SYSTEM.NewLine);
			System.Windows.Clipboard.SetText(url);

			PrilaNexRibbon.ShowMessage("The activation link has been copied to the clipboard. Paste this link in a web browser address bar to download a license file.");
		}

		public DelegateCommand LoadLicenseCommand { get; private set; }
		void OnLoadLicenseCommandExecuted(DelegateCommand command)
		{
			OpenFileDialog openFileDialog = new OpenFileDialog();
			openFileDialog.Filter = "PrilaNex License files (*.dat)|*.dat|All files (*.*)|*.*";
			openFileDialog.RestoreDirectory = true;

			if (openFileDialog.ShowDialog() == DialogResult.OK)
			{
				var result = LicenseManager._loadLicenseResponse(openFileDialog.FileName);
				// Sends the loader's result through the same completion path as online activation,
				// on the UI thread.
				OnActivationComplete(result);
			}
		}
		#endregion
	}
}
