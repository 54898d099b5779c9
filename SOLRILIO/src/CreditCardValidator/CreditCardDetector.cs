/*
 * Maps a card number or an EMV application ID to a CardIssuer once, in the constructor, by
 * scanning fixed prefix tables; Brand and BrandName then return the result.
 */
using System;
using System.Linq;

namespace CreditCardValidator
{
    /// <summary>
    /// Finds the card brand from the leading digits of a PAN, or, with AIDLookup, from the
    /// registered application provider ID (the first five bytes, ten hex digits) of an EMV AID.
    /// </summary>
    public class CreditCardDetector
    {
        // PAN prefixes, most specific first: the first that matches gives the brand.
        private static readonly Tuple<CardIssuer, string[]>[] PANPrefixes =
        {
            Tuple.Create(CardIssuer.Hipercard, new[] { "606282", "3841" }),
            Tuple.Create(CardIssuer.Switch, new[] { "4903", "4905", "4911", "4936", "564182", "633110", "6333", "6759" }),
            Tuple.Create(CardIssuer.Solo, new[] { "6334", "6767" }),
            Tuple.Create(CardIssuer.Laser, new[] { "6304", "6706", "6771", "6709" }),
            Tuple.Create(CardIssuer.Dankort, new[] { "5019" }),
            Tuple.Create(CardIssuer.Discover, new[] { "6011", "644", "645", "646", "647", "648", "649", "65" }),
            Tuple.Create(CardIssuer.RuPay, new[] { "6521", "6522", "60", "81", "82", "508" }),
            Tuple.Create(CardIssuer.JCB, Enumerable.Range(3528, 62).Select(n => n.ToString()).ToArray()),
            Tuple.Create(CardIssuer.AmericanExpress, new[] { "34", "37" }),
            Tuple.Create(CardIssuer.DinersClub, new[] { "300", "301", "302", "303", "304", "305", "36", "38" }),
            Tuple.Create(CardIssuer.MasterCard, new[] { "51", "52", "53", "54", "55" }.Concat(Enumerable.Range(2221, 500).Select(n => n.ToString())).ToArray()),
            Tuple.Create(CardIssuer.ChinaUnionPay, new[] { "62" }),
            Tuple.Create(CardIssuer.Maestro, new[] { "50", "56", "57", "58", "6" }),
            Tuple.Create(CardIssuer.Visa, new[] { "4" }),
        };

        // Registered application provider IDs.
        private static readonly Tuple<CardIssuer, string>[] AIDPrefixes =
        {
            Tuple.Create(CardIssuer.Visa, "A000000003"),
            Tuple.Create(CardIssuer.MasterCard, "A000000004"),
            Tuple.Create(CardIssuer.AmericanExpress, "A000000025"),
            Tuple.Create(CardIssuer.JCB, "A000000065"),
            Tuple.Create(CardIssuer.Dankort, "A000000121"),
            Tuple.Create(CardIssuer.Discover, "A000000152"),
            Tuple.Create(CardIssuer.ChinaUnionPay, "A000000333"),
            Tuple.Create(CardIssuer.RuPay, "A000000524"),
        };

        /// <summary>
        /// AIDLookup wins over PANLookup: with both true, only the AID table is tried, and with
        /// neither, Brand stays Unknown.
        /// </summary>
        public CreditCardDetector(string number, bool PANLookup = true, bool AIDLookup = false)
        {
            // Null becomes empty, and upper-casing lets a lower-case AID such as a0000000031010
            // match A000000003 and give Visa.
            string value = (number ?? "").Trim().ToUpperInvariant();
            Brand = CardIssuer.Unknown;
            if (AIDLookup)
            {
                // An empty value matches no AID prefix, so Brand stays Unknown.
                var aid = AIDPrefixes.FirstOrDefault(a => value.StartsWith(a.Item2));
                if (aid != null) Brand = aid.Item1;
            }
            else if (PANLookup && value.Length > 0 && value.All(char.IsDigit))
            {
                // A PAN must be digits only, so 4111 1111 or 4111-1111 stays Unknown. The tables
                // are scanned in order: 5019... hits Dankort before Maestro's 50, 3530... falls in
                // the JCB range 3528 to 3589, 2720... is in MasterCard's range 2221 to 2720, and
                // 4111... only reaches Visa's 4 at the end.
                var pan = PANPrefixes.FirstOrDefault(p => p.Item2.Any(value.StartsWith));
                if (pan != null) Brand = pan.Item1;
            }
        }

        public CardIssuer Brand { get; private set; }

        public string BrandName
        {
            // The enum member's name, for example AmericanExpress or Unknown.
            get { return Brand.ToString(); }
        }
    }
}
