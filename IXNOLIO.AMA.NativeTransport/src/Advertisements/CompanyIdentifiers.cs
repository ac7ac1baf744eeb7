/*
 * Maps Bluetooth company identifiers to manufacturer names, filling a static lookup table on first
 * use.
 */
using System;
using System.Collections.Generic;

namespace IXNOLIO.AMA.NativeTransport.Advertisements
{
    class CompanyIdentifiers
    {
        private static readonly Dictionary<UInt16, String> Identifiers = new Dictionary<UInt16, string>();

        public static String GetCompany(UInt16 identifier)
        {
            // The table is filled on the first call, while it is still empty.
            if (Identifiers.Count == 0)
            {
                FillDictionary();
            }

            if (Identifiers.ContainsKey(identifier))
            {
                return Identifiers[identifier];
            }

            // Unknown identifiers come back as four uppercase hex digits, so 0x1234 yields "1234"
            // and 10 yields "000A".
            return identifier.ToString("X4");
        }

        private static void FillDictionary()
        {
            Identifiers.Add(0x0006, "Microsoft");
            Identifiers.Add(0x004C, "Apple");
            Identifiers.Add(0x001D, "Qualcomm");
            Identifiers.Add(0x003C, "Blackberry");
            Identifiers.Add(0x0046, "Mediatek");
            Identifiers.Add(0x0075, "Samsung");
            Identifiers.Add(0x027D, "Huawei");
        }
    }
}
