using System;
using System.Net;

namespace StudioPlugin.TranslationProvider.Common
{
    /// <summary>
    /// IPv4 subnet masks and the test whether two addresses share a subnet.
    /// </summary>
    public static class SubnetMask
    {
        public static IPAddress CreateByNetBitLength(int netPartLength)
        {
            // C# takes a 32-bit shift count modulo 32, so uint.MaxValue << 32 would keep all bits
            // set; this is why 0 and below is handled on its own. Lengths over 32 are clamped. For
            // example, 24 gives 255.255.255.0.
            uint mask = netPartLength <= 0 ? 0 : uint.MaxValue << (32 - Math.Min(netPartLength, 32));
            return new IPAddress(new[] { (byte)(mask >> 24), (byte)(mask >> 16), (byte)(mask >> 8), (byte)mask });
        }

        /// <summary>False when either address is not IPv4.</summary>
        public static bool IsInSameSubnet(this IPAddress address, IPAddress other, IPAddress mask)
        {
            byte[] a = address.GetAddressBytes(), b = other.GetAddressBytes(), m = mask.GetAddressBytes();
            // The mask's first four bytes are used.
            if (a.Length != 4 || b.Length != 4) return false;
            for (int i = 0; i < 4; i++)
                if ((a[i] & m[i]) != (b[i] & m[i])) return false;
            return true;
        }
    }
}
