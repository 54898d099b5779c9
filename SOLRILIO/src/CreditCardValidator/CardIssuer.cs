/*
 * Lists the card issuers a card number can be matched to, with Unknown as the fallback value.
 */
namespace CreditCardValidator
{
    public enum CardIssuer
    {
        AmericanExpress = 0,
        ChinaUnionPay = 1,
        Dankort = 2,
        DinersClub = 3,
        Discover = 4,
        Hipercard = 5,
        JCB = 6,
        Laser = 7,
        Maestro = 8,
        MasterCard = 9,
        RuPay = 10,
        Solo = 11,
        Switch = 12,
        Visa = 13,
        Unknown = 14
    }
}
