/*
 * Adapts an AppModel.User to ASP.NET Identity's IUser<long>, with most properties reading and
 * writing the wrapped model directly. The security stamp carries more than a guid, in the form
 * guid|passwordSetDate|policy|reactivationDate. Assigning SecurityStamp parses it into
 * SecurityStampGuid, PasswordSetDateUtc, PasswordExpiryPolicy and ReactivationDateUtc, whose
 * setters are private so the stamp stays their only source. FormatSecurityStamp builds the same
 * string back, and NeedsReactivation combines the reactivation date with the last successful login
 * to decide inactivity.
 */
using System;
using System.Globalization;
using PrilaNex.AppModel;

namespace PrilaNex.Web.Identity
{
    public class User : Microsoft.AspNet.Identity.IUser<long>
    {
        /// <summary>
        /// The slashes are escaped so they stay literal instead of becoming the culture's date
        /// separator, and MMM under InvariantCulture gives English month abbreviations, so a stamp
        /// written on one machine parses on another.
        /// </summary>
        const string PasswordSetDateFormat = "dd\\/MMM\\/yyyy HH:mm:ss";
        public const string NeverExpirePolicy = "NeverExpire";

        /// <summary>
        /// Wrapped model that the pass-through properties read and write; SecurityStamp also
        /// derives four properties from its value.
        /// </summary>
        AppModel.User _user;

        /// <summary>
        /// Starts from an empty model without running the SecurityStamp setter, so the derived
        /// stamp properties keep their defaults (null guid and policy, DateTime.MinValue dates)
        /// until a stamp is assigned.
        /// </summary>
        public User()
        {
            _user = new AppModel.User();
        }

        public User(AppModel.User user)
        {
            _user = user;
            // Assigning through the property runs the setter, so the derived stamp properties are
            // filled in from the loaded user.
            SecurityStamp = user.SecurityStamp;
        }

        #region IUser Implementation

        public long Id
        {
            get
            {
                return _user.Id;
            }
            set
            {
                _user.Id = value;
            }
        }
        public string UserName
        {
            get
            {
                return _user.UserName;
            }
            set
            {
                _user.UserName = value;
            }
        }
        public AppModel.UserSource Source
        {
            get
            {
                return _user.Source;
            }
            set
            {
                _user.Source = value;
            }
        }
        public string FirstName
        {
            get
            {
                return _user.FirstName;
            }
            set
            {
                _user.FirstName = value;
            }
        }
        public string MiddleName
        {
            get
            {
                return _user.MiddleName;
            }
            set
            {
                _user.MiddleName = value;
            }
        }
        public string LastName
        {
            get
            {
                return _user.LastName;
            }
            set
            {
                _user.LastName = value;
            }
        }
        public string Email
        {
            get
            {
                return _user.Email;
            }
            set
            {
                _user.Email = value;
            }
        }
        public string HashedPassword
        {
            get
            {
                return _user.HashedPassword;
            }
            set
            {
                _user.HashedPassword = value;
            }
        }

        public string Profile
        {
            get
            {
                return _user.Profile;
            }
            set
            {
                _user.Profile = value;
            }
        }

        public long? PrimaryUserId
        {
            get
            {
                return _user.PrimaryUserId;
            }
            set
            {
                _user.PrimaryUserId = value;
            }
        }

        public string SecurityStamp
        {
            get
            {
                return _user.SecurityStamp;
            }
            set
            {
                _user.SecurityStamp = value;
                // A null or empty stamp resets both dates to DateTime.MinValue and the policy to
                // null, while SecurityStampGuid keeps whatever it already held.
                if (string.IsNullOrEmpty(value))
                {
                    PasswordSetDateUtc = default(DateTime);
                    PasswordExpiryPolicy = null;
                    ReactivationDateUtc = default(DateTime);
                }
                else
                {
                    // ParseSecurityStamp reads SecurityStamp back from the model, so it must stay
                    // after the assignment above.
                    ParseSecurityStamp(out var guid, out var setDate, out var policy, out var reactivationDate);
                    SecurityStampGuid = guid;
                    PasswordSetDateUtc = setDate;
                    PasswordExpiryPolicy = policy;
                    ReactivationDateUtc = reactivationDate;
                }
            }
        }

        /// <summary>
        /// Builds "&lt;guid&gt;|&lt;setDate&gt;|&lt;policy&gt;|&lt;reactivationDate&gt;", with both
        /// dates in the "dd/MMM/yyyy HH:mm:ss" form. Both dates are formatted with InvariantCulture,
        /// matching the culture ParseSecurityStamp parses with. A null policy yields an empty field,
        /// which parses back as "Default".
        /// </summary>
        public static string FormatSecurityStamp(string stamp, DateTime date, string policy, DateTime reactivationDate)
        {
            return stamp + "|" + date.ToString(PasswordSetDateFormat, CultureInfo.InvariantCulture) + "|" + policy + "|" + reactivationDate.ToString(PasswordSetDateFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Splits the current SecurityStamp field by field, each split working on what the previous
        /// one left over. It never throws: missing or unparseable parts fall back to fixed values.
        /// </summary>
        void ParseSecurityStamp(out string stamp, out DateTime date, out string policy, out DateTime reactivationDate)
        {
            //We will store a policy value alongwith the guid in the security stamp
            //Stamp Format: <Guid>|<PasswordSetDate>|<PasswordPolicy>|<ReactivationDate>
            //We will store the password set date in UTC
            //PasswordPolicy should be one of: NeverExpire, Default or <number of days><D|M|Y> where D=day, M=month, Y=year
            //ReactivationDate is the date and time the user was reactivated. For any inactivity checks, we should consider if this date is more recent than the lastLoginDate
            StringUtils.SplitByFirst(SecurityStamp, '|', out stamp, out var rest);
            // If SplitByFirst yields a null first part, the whole stamp is taken as the guid and
            // the other fields are parsed from an empty string, which gives their fallbacks.
            if (stamp == null)
            {
                stamp = SecurityStamp;
                rest = string.Empty;
            }

            StringUtils.SplitByFirst(rest, '|', out var dateString, out var rest2);
            // A set date of DateTime.MinValue, which the store writes when a password change is
            // forced, is recognised by its formatted text and mapped straight back to MinValue.
            if (StringUtils.EqualsI(dateString, DateTime.MinValue.ToString(PasswordSetDateFormat, CultureInfo.InvariantCulture)))
            {
                date = DateTime.MinValue;
            }
            else
            {
                // AssumeUniversal makes the parser read the text as UTC but return local time,
                // which is why the success branch converts back with ToUniversalTime; a null or
                // malformed date gets a fixed UTC fallback.
                if (dateString == null || !DateTime.TryParseExact(dateString, PasswordSetDateFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out date))
                {
                    date = new DateTime(2019, 4, 16, 0, 0, 0, DateTimeKind.Utc);
                }
                else
                {
                    date = date.ToUniversalTime();
                }
            }

            // rest2 can be null when the stamp has no further fields, hence the empty-string
            // default. An empty policy becomes Default, so a null policy passed to
            // FormatSecurityStamp reads back as Default.
            StringUtils.SplitByFirst(rest2 ?? "", '|', out policy, out var rest3);
            if (string.IsNullOrEmpty(policy))
                policy = "Default";
            // No fourth field, or one equal to formatted MinValue, means there is no reactivation
            // date, and returning here skips the parse below.
            if (rest3 == null || StringUtils.EqualsI(rest3, DateTime.MinValue.ToString(PasswordSetDateFormat, CultureInfo.InvariantCulture)))
            {
                reactivationDate = DateTime.MinValue;
                return;
            }
            // Uses the same UTC handling as the set date, with its own fixed fallback when the
            // text does not parse.
            if (!DateTime.TryParseExact(rest3, PasswordSetDateFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out reactivationDate))
            {
                reactivationDate = new DateTime(2025, 12, 9, 0, 0, 0, DateTimeKind.Utc);
            }
            else
            {
                reactivationDate = reactivationDate.ToUniversalTime();
            }
        }

        /// <summary>
        /// Set only by the SecurityStamp setter; the store's GetSecurityStampAsync hands Identity
        /// this guid part rather than the whole stamp.
        /// </summary>
        public string SecurityStampGuid { get; private set; }
        public DateTime PasswordSetDateUtc { get; private set; }
        public DateTime ReactivationDateUtc { get; private set; }
        public string PasswordExpiryPolicy { get; private set; }

        public bool Enabled
        {
            get
            {
                return _user.Enabled;
            }
            set
            {
                _user.Enabled = value;
            }
        }

        public bool LockedOut
        {
            get
            {
                return _user.LockedOut;
            }
            set
            {
                _user.LockedOut = value;
            }
        }

        public double LastFailedLoginTime
        {
            get
            {
                return _user.LastFailedLoginTime;
            }
            set
            {
                _user.LastFailedLoginTime = value;
            }
        }

        /// <summary>
        /// Returns true when the user has been idle for longer than the given number of days,
        /// counting from the later of the last successful login (an OLE date read as UTC) and
        /// ReactivationDateUtc. A period of zero or less turns the check off. Example: with a
        /// period of 30, a last login 40 days ago and a reactivation 10 days ago, the count starts
        /// 10 days ago and ends 20 days from now, so the result is false.
        /// </summary>
        public bool NeedsReactivation(int inactivityPeriodDays)
        {
            if (inactivityPeriodDays <= 0)
                return false;
            //check if we need to reactivate
            var lastLogin = Comparisons.Max(DateTime.SpecifyKind(DateTime.FromOADate(_user.LastSuccessfulLoginTime), DateTimeKind.Utc), ReactivationDateUtc);
            return (lastLogin.AddDays(inactivityPeriodDays) < DateTime.UtcNow);
        }

        public string SourceUserName
        {
            get
            {
                return _user.SourceUserName;
            }
            set
            {
                _user.SourceUserName = value;
            }
        }

        public string SourceInfo
        {
            get
            {
                return _user.SourceInfo;
            }
            set
            {
                _user.SourceInfo = value;
            }
        }

        public string SourceName
        {
            get
            {
                return _user.SourceName;
            }
            set
            {
                _user.SourceName = value;
            }
        }

        public bool? ForcePasswordChange
        {
            get
            {
                return _user.ForcePasswordChange;
            }
            set
            {
                _user.ForcePasswordChange = value;
            }
        }

        //a string to recored what changed - local variable
        public string ChangeRef { get; set; }

        #endregion

    }
}
