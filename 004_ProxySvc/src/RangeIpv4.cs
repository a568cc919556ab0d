/*
 * Holds a set of IPv4 networks in CIDR form and tests addresses against them. AddMask turns each
 * text entry into a network number and prefix length, stored as a pair. IsInRange converts an
 * address the same way and checks it against each pair in turn. Clear empties the set.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace ProxySvc
{
    class RangeIpv4
    {
        private uint[] bitMaskIpv4;
        private List<Tuple<uint, uint>> tuples;

        public RangeIpv4()
        {
            tuples = new List<Tuple<uint, uint>>();
            // Entry n has the top n bits set, so index 0 matches every address and index 32 only
            // an exact one.
            bitMaskIpv4 = new uint[] {
                0,
                2147483648,
                3221225472,
                3758096384,
                4026531840,
                4160749568,
                4227858432,
                4261412864,
                4278190080,
                4286578688,
                4290772992,
                4292870144,
                4293918720,
                4294443008,
                4294705152,
                4294836224,
                4294901760,
                4294934528,
                4294950912,
                4294959104,
                4294963200,
                4294965248,
                4294966272,
                4294966784,
                4294967040,
                4294967168,
                4294967232,
                4294967264,
                4294967280,
                4294967288,
                4294967292,
                4294967294,
                4294967295
            };
        }

        public void Clear()
        {
            tuples.Clear();
        }

        public void AddMask(string[] manyMasks)
        {
            foreach (string oneMask in manyMasks)
            {
                AddMask(oneMask);
            }
        }

        public void AddMask(string mask)
        {
            string[] maskParts = mask.Split('/');
            uint ipAddrNet;
            uint prefixLength;

            // A bare address counts as a single host, as if written with /32.
            if (maskParts.Length == 1)
            {
                prefixLength = 32;
            }
            else
            {
                prefixLength = uint.Parse(maskParts[1]);
                // Lengths above 32 are clamped so the table index stays in range; a non-numeric
                // length throws from uint.Parse.
                if (prefixLength > 32)
                {
                    prefixLength = 32;
                }
            }
            // The host bits are cleared, so that a host address given with a prefix names its network.
            ipAddrNet = (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(IPAddress.Parse(maskParts[0]).GetAddressBytes(), 0)) & bitMaskIpv4[prefixLength];
            tuples.Add(Tuple.Create(ipAddrNet, prefixLength));
        }

        public bool IsInRange(string ip)
        {
            // The byte-order conversion puts the first octet in the high byte, the same layout
            // AddMask stores.
            uint ipAddr = (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(IPAddress.Parse(ip).GetAddressBytes(), 0));

            foreach (Tuple<uint, uint> one in tuples)
            {
                if ((ipAddr & bitMaskIpv4[one.Item2]) == one.Item1) { return true; }
            }
            return false;
        }
    }
}
