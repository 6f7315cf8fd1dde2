/*
 * Holds operator pricing settings as an immutable record, maps work categories to fixed coin
 * charges, and converts a provider cost in USD into credits using the exchange rate, the markup
 * and PlanCatalog's floor advertised INR per credit. Credits, RenderCredits and Preview each call
 * Validate first, so out-of-range settings throw before any amount is returned. Records for a
 * credit history report and its entries sit alongside.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ElviTia.Commercial;

// Operator pricing configuration for the backend. Work charges are fixed coin
// amounts per work category; advertised products live in PlanCatalog.
public sealed record BusinessPricing
{
    public string Version{get;init;}="legacy-100-50"; public decimal InrPerUsd{get;init;}=100m;
    public decimal MarkupPercent{get;init;}=100m; public decimal RenderCoins{get;init;}=50m;
    public decimal BaseDesignCoins{get;init;}=100m;
    public decimal UpperDesignCoins{get;init;}=100m;
    public decimal LoftEditCoins{get;init;}=100m;
    public decimal PelmetAcCoins{get;init;}=200m;
    public decimal BlindsCoins{get;init;}=50m;
    public decimal WallArtCoins{get;init;}=50m;

    /// <summary>
    /// Matching is exact and case-sensitive; any other string, including null, falls to the discard
    /// arm and throws ArgumentException.
    /// </summary>
    public decimal WorkCredits(string kind)=>kind switch
    {
        "render-submission"=>RenderCoins,
        "base-design"=>BaseDesignCoins,
        "upper-design"=>UpperDesignCoins,
        "loft-edit"=>LoftEditCoins,
        "pelmet-ac"=>PelmetAcCoins,
        "blinds"=>BlindsCoins,
        "wall-art"=>WallArtCoins,
        _=>throw new ArgumentException("Unknown work category.")
    };

    public void Validate()
    {
        // Work categories may cost zero, but the render charge below must be at least 1; every
        // charge must be a whole number.
        foreach(decimal value in new[]{BaseDesignCoins,UpperDesignCoins,LoftEditCoins,
            PelmetAcCoins,BlindsCoins,WallArtCoins})
            if(value<0||value>100000m||decimal.Truncate(value)!=value)
                throw new ArgumentException("Work coins must be whole numbers from 0 to 100,000.");
        if(RenderCoins<1||RenderCoins>100000m||decimal.Truncate(RenderCoins)!=RenderCoins)
            throw new ArgumentException("Render coins must be a whole number from 1 to 100,000.");
        if(InrPerUsd<1||InrPerUsd>10000m||MarkupPercent<0||MarkupPercent>1000m)
            throw new ArgumentException("Enter INR/USD from 1 to 10,000 and profit on cost from 0 to 1000%.");
    }

    public decimal Credits(decimal providerUsd)
    {
        Validate();
        if(providerUsd<0) throw new ArgumentException("Provider cost cannot be negative.");
        // With the defaults and a 1 USD cost, 1 × 100 × 2 gives 200 INR, which is divided by the
        // floor price; Ceiling rounds any fraction up to a whole extra credit.
        return decimal.Ceiling(providerUsd*InrPerUsd*(1m+MarkupPercent/100m)/
            PlanCatalog.FloorAdvertisedInrPerCredit);
    }

    public decimal RenderCredits()
    {
        Validate();
        return RenderCoins;
    }

    public object Preview()
    {
        Validate();
        // providerInr is the marked-up INR for one USD, and sampleCredits runs Credits(1m), which
        // validates again.
        return new{
            sampleUsd=1m,usdToInr=InrPerUsd,providerInr=InrPerUsd*(1m+MarkupPercent/100m),
            sampleCredits=Credits(1m),renderCredits=RenderCredits(),
            baseDesignCoins=BaseDesignCoins,upperDesignCoins=UpperDesignCoins,
            loftEditCoins=LoftEditCoins,pelmetAcCoins=PelmetAcCoins,
            blindsCoins=BlindsCoins,wallArtCoins=WallArtCoins,plans=PlanCatalog.AvailablePlans
        };
    }
}

public sealed record CreditHistoryEntry(
    string Id,DateTime At,string Project,string Work,string Reasoning,
    decimal Added,decimal Used,decimal Balance,string Status);

/// <summary>
/// Available goes negative when Reserved exceeds Balance.
/// </summary>
public sealed record CreditHistoryReport(
    string Mode,DateTime? RechargeAt,decimal? RechargeInr,decimal OpeningBalance,
    decimal Added,decimal Used,decimal Balance,decimal Reserved,
    IReadOnlyList<CreditHistoryEntry> Entries)
{public decimal Available=>Balance-Reserved;}
