// Stand-in for NetTools.IPAddressRange (IPAddressRange package): a range of IPv4 or IPv6
// addresses written as one address, "begin-end" or CIDR "address/bits", and whether an address
// falls in it.
using System;
using System.Linq;
using System.Net;

namespace NetTools
{
    public class IPAddressRange
    {
        public IPAddressRange(IPAddress begin, IPAddress end)
        {
            if (begin.AddressFamily != end.AddressFamily)
                throw new ArgumentException("The addresses must be of one family.");
            Begin = begin;
            End = end;
        }

        public IPAddress Begin { get; }
        public IPAddress End { get; }

        public static IPAddressRange Parse(string ipRangeString)
        {
            if (ipRangeString == null)
                throw new ArgumentNullException(nameof(ipRangeString));
            var s = ipRangeString.Trim();
            var slash = s.IndexOf('/');
            if (slash >= 0)
            {
                var address = IPAddress.Parse(s.Substring(0, slash).Trim());
                var bytes = address.GetAddressBytes();
                var bits = int.Parse(s.Substring(slash + 1).Trim(), System.Globalization.CultureInfo.InvariantCulture);
                if (bits < 0 || bits > bytes.Length * 8)
                    throw new FormatException($"Invalid prefix length in {ipRangeString}");
                var begin = new byte[bytes.Length];
                var end = new byte[bytes.Length];
                for (int i = 0; i < bytes.Length; i++)
                {
                    int keep = Math.Max(0, Math.Min(8, bits - i * 8));
                    byte mask = (byte)(0xFF << (8 - keep));
                    begin[i] = (byte)(bytes[i] & mask);
                    end[i] = (byte)(bytes[i] | ~mask);
                }
                return new IPAddressRange(new IPAddress(begin), new IPAddress(end));
            }
            var dash = s.IndexOf('-');
            if (dash >= 0)
                return new IPAddressRange(IPAddress.Parse(s.Substring(0, dash).Trim()), IPAddress.Parse(s.Substring(dash + 1).Trim()));
            var single = IPAddress.Parse(s);
            return new IPAddressRange(single, single);
        }

        /// <summary>False for an address of the other family.</summary>
        public bool Contains(IPAddress ipaddress)
        {
            if (ipaddress.AddressFamily != Begin.AddressFamily)
                return false;
            var a = ipaddress.GetAddressBytes();
            return Compare(Begin.GetAddressBytes(), a) <= 0 && Compare(a, End.GetAddressBytes()) <= 0;
        }

        static int Compare(byte[] x, byte[] y)
        {
            for (int i = 0; i < x.Length; i++)
                if (x[i] != y[i])
                    return x[i].CompareTo(y[i]);
            return 0;
        }

    }
}
