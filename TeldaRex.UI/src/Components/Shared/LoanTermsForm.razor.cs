/*
 * Copies the Existing terms into editable private fields whenever parameters are set, and markup
 * can bind to those fields. On save, it rebuilds a LoanTermsInput from the fields and hands it to
 * the OnSave callback. _busy and _note report the progress and the outcome of that callback.
 */
using Microsoft.AspNetCore.Components;
using TeldaRex.Application.Loans;

namespace TeldaRex.App.Components.Shared;

/// <summary>The loan's drafted terms — rate reset clause, fees, prepayment and penal interest,
/// insurance, pre-EMI/moratorium, and the documents and lien terms the lender holds.</summary>
public partial class LoanTermsForm : ComponentBase
{
    /// <summary>
    /// The default passes 18 positional arguments, all null except InsurancePremiumFinanced, which
    /// is false.
    /// </summary>
    [Parameter][EditorRequired] public LoanTermsInput Existing { get; set; } =
        new(null, null, null, null, null, null, null, null, null, null, null, null, null, false, null, null, null, null);
    [Parameter] public EventCallback<LoanTermsInput> OnSave { get; set; }

    private string _benchmark = "";
    private decimal? _spread;
    private int? _resetMonths;
    private decimal? _conversionFee;
    private decimal? _prepayPct, _foreclosePct, _minPrepay;
    private int? _maxPerYear, _lockIn;
    private string _preEmi = "";
    private int? _moratorium;
    private decimal? _insurancePremium;
    private bool _insuranceFinanced;
    private decimal? _penal;
    private string _documents = "", _lien = "", _notes = "";
    private bool _busy;
    private string? _note;

    /// <summary>
    /// Runs on every parameter update, so a new Existing from the parent overwrites any unsaved
    /// edits. Null strings become empty strings, keeping the string fields non-null.
    /// </summary>
    protected override void OnParametersSet()
    {
        var e = Existing;
        _benchmark = e.Benchmark ?? ""; _spread = e.SpreadPercent; _resetMonths = e.ResetFrequencyMonths;
        _conversionFee = e.ConversionFee; _prepayPct = e.PrepaymentChargePercent; _foreclosePct = e.ForeclosureChargePercent;
        _minPrepay = e.MinimumPartPrepayment; _maxPerYear = e.MaxPrepaymentsPerYear; _lockIn = e.LockInMonths;
        _preEmi = e.PreEmiTerms ?? ""; _moratorium = e.MoratoriumMonths;
        _insurancePremium = e.InsurancePremium; _insuranceFinanced = e.InsurancePremiumFinanced;
        _penal = e.PenalInterestPercent;
        _documents = e.DocumentsHeldByLender ?? ""; _lien = e.LienDetails ?? ""; _notes = e.Notes ?? "";
    }

    private async Task SaveAsync()
    {
        _busy = true; _note = null;
        // If the callback throws, its message is shown in _note instead of escaping. The finally
        // block clears _busy whether or not the callback succeeds.
        try
        {
            // InsurancePolicyId is not edited here, so it is passed through from Existing
            // unchanged.
            await OnSave.InvokeAsync(new LoanTermsInput(
                _benchmark, _spread, _resetMonths, _conversionFee,
                _prepayPct, _foreclosePct, _minPrepay, _maxPerYear, _lockIn,
                _preEmi, _moratorium, Existing.InsurancePolicyId, _insurancePremium, _insuranceFinanced, _penal,
                _documents, _lien, _notes));
            _note = "Saved.";
        }
        catch (Exception ex) { _note = ex.Message; }
        finally { _busy = false; }
    }
}
