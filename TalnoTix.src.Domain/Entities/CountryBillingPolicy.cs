/*
 * Holds one country's currency and tax rate and splits an amount into pre-tax, tax and
 * tax-inclusive parts, checking the policy's fields again before every calculation.
 */
namespace TalnoTix.src.Domain.Entities;

/// <summary>Politique fiscale d'un pays d'implantation hospitalière.</summary>
public sealed record CountryBillingPolicy(
    string CountryCode,
    string CurrencyCode,
    decimal TaxRatePercent,
    bool PricesIncludeTax = false)
{
    public void Validate()
    {
        // Letters of either case pass, and padding with spaces still throws because spaces fail
        // the letter test.
        if (string.IsNullOrWhiteSpace(CountryCode) || CountryCode.Trim().Length != 2 || CountryCode.Any(c => !char.IsAsciiLetter(c)))
            throw new ArgumentException("Le code pays doit contenir deux lettres ISO.", nameof(CountryCode));
        if (string.IsNullOrWhiteSpace(CurrencyCode) || CurrencyCode.Trim().Length != 3 || CurrencyCode.Any(c => !char.IsAsciiLetter(c)))
            throw new ArgumentException("La devise doit être un code de trois lettres.", nameof(CurrencyCode));
        if (TaxRatePercent is < 0 or > 100)
            throw new ArgumentOutOfRangeException(nameof(TaxRatePercent), "Le taux fiscal doit être compris entre 0 et 100 %.");
    }

    public (decimal HT, decimal Tax, decimal TTC) Calculate(decimal amount)
    {
        Validate();
        // A zero amount is allowed and yields (0, 0, 0).
        if (amount < 0) throw new ArgumentOutOfRangeException(nameof(amount));
        // Only the tax is rounded: at 20 %, an inclusive 120 gives 120 − 100 = 20.00, and an
        // exclusive 100 also gives 20.00.
        var tax = PricesIncludeTax
            ? decimal.Round(amount - (amount / (1 + TaxRatePercent / 100m)), 2, MidpointRounding.AwayFromZero)
            : decimal.Round(amount * TaxRatePercent / 100m, 2, MidpointRounding.AwayFromZero);
        // Taking HT as amount minus the rounded tax keeps HT + Tax exactly equal to the inclusive
        // amount.
        var ht = PricesIncludeTax ? amount - tax : amount;
        return (ht, tax, PricesIncludeTax ? amount : ht + tax);
    }
}
