/*
 * Holds per-share cost, vested and tax-sold share counts, and an optional sale price.
 */
namespace TeldaRex.Application.StockPlans;

public sealed record VestExecution(
	decimal CostPerShare,
	decimal SharesVested,
	decimal SharesSoldForTax,
	decimal? SalePrice = null);
