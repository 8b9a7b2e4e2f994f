/*
 * Builds and parses the three texts the lobby carries for station upgrades: the host's state
 * (lobby data), a guest's purchase request and the host's result (lobby messages). Every text is
 * "HS1|KIND|field|..." so other lobby chat never parses as ours. Numbers use the invariant
 * culture, and the speed is written in its shortest exact form, so every text round-trips on any
 * machine. Counts and prices travel as plain digits, so a negative one is refused both ways.
 */
using System;
using System.Globalization;

namespace HellishStacks.Core
{
    /// <summary>Text format of the station-upgrade lobby state, requests and results.</summary>
    public static class StationSyncProtocol
    {
        private const string Tag = "HS1";
        private const char Separator = '|';
        private const string StateKind = "STATE";
        private const string RequestKind = "REQ";
        private const string ResultKind = "RES";

        /// <summary>
        /// The host's state, or null when rules are null or the count or a price or cap is
        /// negative.
        /// </summary>
        public static string FormatState(StationUpgradeRules rules, int purchases, bool canBuy)
        {
            if (rules == null || purchases < 0 || rules.BasePrice < 0 || rules.PriceStep < 0
                || rules.MaxPurchases < 0) return null;
            return string.Join(Separator, Tag, StateKind, Number(purchases), Number(rules.BasePrice),
                Number(rules.PriceStep), rules.SpeedPerPurchase.ToString("R", CultureInfo.InvariantCulture),
                Number(rules.MaxPurchases), canBuy ? "1" : "0");
        }

        /// <summary>Reads a FormatState text; false, with default outputs, for anything else.</summary>
        public static bool TryParseState(string text, out int purchases, out StationUpgradeRules rules, out bool canBuy)
        {
            rules = null;
            canBuy = false;
            string[] parts = Split(text, StateKind, 8);
            int basePrice, priceStep, maxPurchases;
            float speed;
            if (parts == null
                || !TryNumber(parts[2], out purchases)
                || !TryNumber(parts[3], out basePrice)
                || !TryNumber(parts[4], out priceStep)
                || !float.TryParse(parts[5], NumberStyles.Float, CultureInfo.InvariantCulture, out speed)
                || !TryNumber(parts[6], out maxPurchases)
                || (parts[7] != "1" && parts[7] != "0"))
            {
                purchases = 0;
                return false;
            }
            rules = new StationUpgradeRules
            {
                BasePrice = basePrice,
                PriceStep = priceStep,
                SpeedPerPurchase = speed,
                MaxPurchases = maxPurchases
            };
            canBuy = parts[7] == "1";
            return true;
        }

        /// <summary>A guest's purchase request, or null for an unusable id or a negative count.</summary>
        public static string FormatRequest(string requestId, int expectedPurchases)
        {
            if (!CanTravel(requestId) || expectedPurchases < 0) return null;
            return string.Join(Separator, Tag, RequestKind, requestId, Number(expectedPurchases));
        }

        /// <summary>Reads a FormatRequest text; false, with default outputs, for anything else.</summary>
        public static bool TryParseRequest(string text, out string requestId, out int expected)
        {
            requestId = null;
            string[] parts = Split(text, RequestKind, 4);
            if (parts == null || parts[2].Length == 0 || !TryNumber(parts[3], out expected))
            {
                expected = 0;
                return false;
            }
            requestId = parts[2];
            return true;
        }

        /// <summary>The host's result code for a request, or null for an unusable id or code.</summary>
        public static string FormatResult(string requestId, string code)
        {
            if (!CanTravel(requestId) || !CanTravel(code)) return null;
            return string.Join(Separator, Tag, ResultKind, requestId, code);
        }

        /// <summary>Reads a FormatResult text; false, with default outputs, for anything else.</summary>
        public static bool TryParseResult(string text, out string requestId, out string code)
        {
            requestId = null;
            code = null;
            string[] parts = Split(text, ResultKind, 4);
            if (parts == null || parts[2].Length == 0 || parts[3].Length == 0) return false;
            requestId = parts[2];
            code = parts[3];
            return true;
        }

        /// <summary>A field that is present and cannot be mistaken for a separator.</summary>
        private static bool CanTravel(string field)
        {
            return !string.IsNullOrEmpty(field) && field.IndexOf(Separator) < 0;
        }

        /// <summary>The fields of one of our texts of the given kind and field count, or null.</summary>
        private static string[] Split(string text, string kind, int count)
        {
            if (text == null) return null;
            string[] parts = text.Split(Separator);
            return parts.Length == count && parts[0] == Tag && parts[1] == kind ? parts : null;
        }

        private static string Number(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Digits only: no sign, spaces or separators.</summary>
        private static bool TryNumber(string text, out int value)
        {
            return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value);
        }
    }
}
