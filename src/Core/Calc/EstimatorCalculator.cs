/*
 * Turns priced scope items and revision pricing into a TotalsSnapshot. Calculate sums each item's
 * extended material and labor sell, groups the sums by system category, and adds overhead and then
 * profit to each category. Travel, lodging, support tech, ladder, lift and rental adders go into
 * the General category after markup. CAD, admin and programming fees and tax are added on top of
 * the category totals to reach the grand total. Money is rounded to cents, with midpoints away
 * from zero, at each step.
 */
using JalroRex.Core.Models;

namespace JalroRex.Core.Calc;

public sealed class EstimatorCalculator
{
    /// <summary>
    /// Calculates the proposal totals. Expects that scope item MaterialSellExtended and LaborSellExtended 
    /// are already calculated BEFORE calling this method.
    /// </summary>
    public TotalsSnapshot Calculate(ProjectHeader project, RevisionPricing pricing, IReadOnlyList<ScopeItem> scope)
    {
        // A null scope or null pricing is treated as empty or default pricing rather than
        // throwing.
        if (scope is null) scope = Array.Empty<ScopeItem>();
        if (pricing is null) pricing = new RevisionPricing();

        // 1) Base totals per category (materials + labor) from scope
        decimal materialTotal = RoundMoney(scope.Sum(s => s.MaterialSellExtended));
        // The general subtotal is materials plus labor before any markup or adder.
        decimal laborTotal = RoundMoney(scope.Sum(s => s.LaborSellExtended));
        decimal generalSubtotal = RoundMoney(materialTotal + laborTotal);

        // Seeds every category with zero so later lookups, including General, never miss a key.
        var baseSubtotalsByCategory = Enum.GetValues<SystemCategory>()
            .ToDictionary(c => c, _ => 0m);

        foreach (var item in scope)
        {
            baseSubtotalsByCategory[item.Category] += (item.MaterialSellExtended + item.LaborSellExtended);
        }

        // 2) Adders (proposal-level)
        var adders = pricing.Adders ?? new AddersSettings();

        decimal travelFee = ComputeTravel(adders);
        decimal lodgingFee = ComputeLodging(adders);
        decimal supportTechFee = ComputeSupportTech(adders);

        // Percent-mode ladder and lift fees apply to the labor sell total; 10% of 2,500.00 gives
        // 250.00.
        decimal ladderFee = ComputeFee(adders.LadderEnabled, adders.LadderMode, adders.LadderValue, laborTotal);
        decimal liftFee = ComputeFee(adders.LiftEnabled, adders.LiftMode, adders.LiftValue, laborTotal);

        decimal rentals = RoundMoney(adders.RentalsTotal);

        decimal addersTotal = RoundMoney(travelFee + lodgingFee + supportTechFee + ladderFee + liftFee + rentals);

        // 3) Per-category markup (OH then Profit then TP payout)
        var catTotals = new Dictionary<SystemCategory, decimal>();
        var catOverhead = new Dictionary<SystemCategory, decimal>();
        var catProfit = new Dictionary<SystemCategory, decimal>();
        var catTechPay = new Dictionary<SystemCategory, decimal>();
        var catCompanyProfit = new Dictionary<SystemCategory, decimal>();

        foreach (var kvp in baseSubtotalsByCategory)
        {
            var cat = kvp.Key;
            var baseTotal = RoundMoney(kvp.Value);
            catTotals[cat] = baseTotal;

            // Skip zero categories (but still include in dictionaries for stable UI output)
            if (baseTotal <= 0m)
            {
                // A zero or negative base gets no markup, and its total stays equal to the base.
                catOverhead[cat] = 0m;
                catProfit[cat] = 0m;
                catTechPay[cat] = 0m;
                catCompanyProfit[cat] = 0m;
                continue;
            }

            var op = GetOp(pricing, cat);

            // Worked example: base 1,000.00 with 10% overhead gives 100.00 and 1,100.00; 20%
            // profit gives 220.00; a 25% tech payout takes 55.00 of that profit, leaving 165.00;
            // the category total is 1,320.00.
            decimal overhead = RoundMoney(baseTotal * (op.OverheadPercent / 100m));
            decimal withOverhead = RoundMoney(baseTotal + overhead);

            decimal profit = RoundMoney(withOverhead * (op.ProfitPercent / 100m));

            // The tech payout is carved out of profit and is not added to the category total.
            decimal techPayout = RoundMoney(profit * (op.TechnicianPayoutPercent / 100m));
            decimal companyProfit = RoundMoney(profit - techPayout);

            // The category's total carries its overhead and profit on top of its base.
            catTotals[cat] = RoundMoney(withOverhead + profit);
            catOverhead[cat] = overhead;
            catProfit[cat] = profit;
            catTechPay[cat] = techPayout;
            catCompanyProfit[cat] = companyProfit;
        }

        // 4) Adders go into GeneralConditions bucket
        catTotals[SystemCategory.General] = RoundMoney(catTotals[SystemCategory.General] + addersTotal);

        // Update base dictionary to include the adders
        baseSubtotalsByCategory[SystemCategory.General] = RoundMoney(baseSubtotalsByCategory[SystemCategory.General] + addersTotal);

        // Sums the marked-up category totals, which already include the adders in General.
        decimal totalBaseTotal = RoundMoney(catTotals.Values.Sum());

        // 5) Optional fees: CAD, Admin, Programming
        decimal totalLaborHours = scope.Sum(s => s.Quantity * s.LaborHours);

        // CAD, admin and programming fees in percent mode use the labor sell total, not the
        // marked-up totals.
        decimal cadFee = ComputeCadFee(adders, totalLaborHours, laborTotal);
        decimal adminFee = ComputeFee(adders.AdminEnabled, adders.AdminMode, adders.AdminValue, laborTotal);
        decimal programmingFee = ComputeFee(adders.ProgrammingEnabled, adders.ProgrammingMode, adders.ProgrammingValue, laborTotal);

        // 6) Tax
        decimal tax = ComputeTax(pricing, scope, generalConditionsSubtotal: addersTotal, cadFee, adminFee, programmingFee);

        // Example: category totals of 5,000.00 with a 100.00 CAD fee and 420.00 tax give 5,520.00.
        decimal grandTotal = RoundMoney(totalBaseTotal + cadFee + adminFee + programmingFee + tax);

        // GeneralConditionsSubtotal and AddersTotal carry the same value, and the base subtotals
        // include the adders under General.
        return new TotalsSnapshot
        {
            MaterialSellTotal = materialTotal,
            LaborSellTotal = laborTotal,

            TravelFee = travelFee,
            LodgingFee = lodgingFee,
            SupportTechFee = supportTechFee,
            LadderFee = ladderFee,
            LiftFee = liftFee,
            Rentals = rentals,
            GeneralConditionsSubtotal = addersTotal,
            AddersTotal = addersTotal,

            CadFee = cadFee,
            AdminFee = adminFee,
            ProgrammingFee = programmingFee,
            GeneralSubtotal = generalSubtotal,
            Tax = tax,
            GrandTotal = grandTotal,

            CategoryTotals = catTotals,

            CategoryBaseSubtotals = baseSubtotalsByCategory.ToDictionary(k => k.Key, k => RoundMoney(k.Value)),
            CategoryOverhead = catOverhead,
            CategoryProfit = catProfit,
            CategoryTechPayout = catTechPay,
            CategoryCompanyProfit = catCompanyProfit
        };
    }

    /// <summary>
    /// The mode match ignores case; PerVisit multiplies by visits, counting zero or fewer as one,
    /// so 150.00 over 3 visits gives 450.00, and any other mode charges the fee once.
    /// </summary>
    private static decimal ComputeTravel(AddersSettings adders)
    {
        if (!adders.TravelEnabled) return 0m;
        decimal value = adders.TravelFee;
        if (value <= 0m) return 0m;

        if (string.Equals(adders.TravelMode, "PerVisit", System.StringComparison.OrdinalIgnoreCase))
        {
            decimal count = adders.TravelVisits <= 0 ? 1m : adders.TravelVisits;
            return RoundMoney(value * count);
        }

        return RoundMoney(value);
    }

    /// <summary>
    /// Same pattern as travel: PerNight multiplies by nights, with zero or fewer nights counted as
    /// one.
    /// </summary>
    private static decimal ComputeLodging(AddersSettings adders)
    {
        if (!adders.LodgingEnabled) return 0m;
        decimal value = adders.LodgingFee;
        if (value <= 0m) return 0m;

        if (string.Equals(adders.LodgingMode, "PerNight", System.StringComparison.OrdinalIgnoreCase))
        {
            decimal n = adders.LodgingNights <= 0 ? 1m : adders.LodgingNights;
            return RoundMoney(value * n);
        }

        return RoundMoney(value);
    }

    /// <summary>
    /// Same pattern as travel: Daily multiplies by days, with zero or fewer days counted as one.
    /// </summary>
    private static decimal ComputeSupportTech(AddersSettings adders)
    {
        if (!adders.SupportTechEnabled) return 0m;
        decimal value = adders.SupportTechFee;
        if (value <= 0m) return 0m;

        if (string.Equals(adders.SupportTechMode, "Daily", System.StringComparison.OrdinalIgnoreCase))
        {
            decimal d = adders.SupportTechDays <= 0 ? 1m : adders.SupportTechDays;
            return RoundMoney(value * d);
        }

        return RoundMoney(value);
    }

    /// <summary>
    /// Each category uses its own override, or DefaultOp when that is null; General gets a new
    /// instance with only Category set, so it ignores both.
    /// </summary>
    private static CategoryOverheadProfit GetOp(RevisionPricing pricing, SystemCategory cat)
    {
        return cat switch
        {
            SystemCategory.CCTV => pricing.OpCctv ?? pricing.DefaultOp,
            SystemCategory.Access => pricing.OpAccess ?? pricing.DefaultOp,
            SystemCategory.Intrusion => pricing.OpIntrusion ?? pricing.DefaultOp,
            SystemCategory.FireAlarm => pricing.OpFireAlarm ?? pricing.DefaultOp,
            SystemCategory.Data => pricing.OpData ?? pricing.DefaultOp,
            SystemCategory.Audio => pricing.OpAudio ?? pricing.DefaultOp,
            SystemCategory.Custom => pricing.OpCustom ?? pricing.DefaultOp,
            SystemCategory.General => new CategoryOverheadProfit { Category = SystemCategory.General },
            _ => pricing.DefaultOp
        };
    }

    /// <summary>
    /// A disabled or non-positive fee is zero; Percent takes that share of baseTotal, so 5% of
    /// 2,000.00 is 100.00; Flat returns the value; any other mode gives zero.
    /// </summary>
    private static decimal ComputeFee(bool enabled, FeeMode mode, decimal value, decimal baseTotal)
    {
        if (!enabled) return 0m;
        if (value <= 0m) return 0m;

        return mode switch
        {
            FeeMode.Percent => RoundMoney(baseTotal * (value / 100m)),
            FeeMode.Flat => RoundMoney(value),
            _ => 0m
        };
    }

    /// <summary>
    /// Follows the same enabled, positive and mode rules as ComputeFee, with percent taken of labor
    /// sell.
    /// </summary>
    private static decimal ComputeCadFee(AddersSettings adders, decimal totalLaborHours, decimal laborSell)
    {
        if (!adders.CadEnabled) return 0m;
        if (adders.CadValue <= 0m) return 0m;

        return adders.CadMode switch
        {
            FeeMode.Percent => RoundMoney(laborSell * (adders.CadValue / 100m)),
            FeeMode.Flat => RoundMoney(adders.CadValue),
            _ => 0m
        };
    }

    /// <summary>
    /// Materials and labor are taxed at their pre-markup sell, so overhead and profit never enter
    /// the taxable amount; the general part is the adders subtotal. At 8.25%, a taxable 1,000.00
    /// gives 82.50, rounded only once at the end.
    /// </summary>
    private static decimal ComputeTax(RevisionPricing pricing, IReadOnlyList<ScopeItem> scope, decimal generalConditionsSubtotal, decimal cadFee, decimal adminFee, decimal programmingFee)
    {
        var tax = pricing.Tax;
        if (tax is null || !tax.Enabled) return 0m;

        decimal taxRate = tax.TaxRatePercent / 100m;
        if (taxRate <= 0m) return 0m;

        decimal taxable = 0m;
        if (tax.TaxMaterials) taxable += scope.Sum(s => s.MaterialSellExtended);
        if (tax.TaxLabor) taxable += scope.Sum(s => s.LaborSellExtended);
        if (tax.TaxGeneral) taxable += generalConditionsSubtotal;
        if (tax.TaxCadFee) taxable += cadFee;
        if (tax.TaxAdminFee) taxable += adminFee;
        if (tax.TaxProgrammingFee) taxable += programmingFee;

        return RoundMoney(taxable * taxRate);
    }

    /// <summary>
    /// 2.345 rounds to 2.35 and -2.345 to -2.35.
    /// </summary>
    private static decimal RoundMoney(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
