/*
 * Holds the process-wide license in a volatile static field and derives its state from Expiry, an
 * OLE Automation date where 0 means no license.
 */
using System;

namespace PrilaNex.AppModel
{
    public class ServerLicense
    {
        public static volatile ServerLicense Instance;
        public string Company { get; set; }
        public double Expiry { get; set; }

        /// <summary>
        /// Example with expiry on day D: before D-30 it is Valid, from D-30 to D NearExpiry, from D
        /// to D+30 GracePeriod, and Invalid after that.
        /// </summary>
        public ServerLicenseStatus Status
        {
            get
            {
                if (Expiry == 0) return ServerLicenseStatus.Invalid;
                var now = DateTime.Now;
                // ToLocalTime treats the unspecified-kind date as UTC and shifts it before it is
                // compared with DateTime.Now.
                var exp = DateTime.FromOADate(Expiry).ToLocalTime();
                if (now < exp.AddDays(-30)) return ServerLicenseStatus.Valid;
                if (now < exp) return ServerLicenseStatus.NearExpiry;
                if (now < exp.AddDays(30)) return ServerLicenseStatus.GracePeriod;
                return ServerLicenseStatus.Invalid;
            }
        }

        /// <summary>
        /// Returns Expiry plus 30 days as an OA date without that local-time shift, or 0 when no
        /// expiry is set.
        /// </summary>
        public double GracePeriodExpiry
        {
            get
            {
                if (Expiry != 0)
                {
                    var exp = DateTime.FromOADate(Expiry);
                    exp = exp.AddDays(30);
                    return exp.ToOADate();
                }
                return 0;
            }
        }

    }
}
