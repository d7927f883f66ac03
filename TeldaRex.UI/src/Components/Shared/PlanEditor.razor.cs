/*
 * Edits a property's payment plan in a Blazor component that builds its markup by hand. On start
 * it fills a list of editable rows from an AI reading, else from a saved plan, else from a
 * template for the chosen plan kind, and keeps them in fields that the render tree's binders write
 * straight into. Each row's payable sum is worked out against the agreement value, plus GST at the
 * plan's single rate when the row's GST box is ticked. Saving sends the rows to the property
 * service. Only when the returned issues hold no error are the ticked cost lines from the reading
 * added to the property's costs and OnSaved raised.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TeldaRex.App.Services;
using TeldaRex.Application.Ingestion.Plans;
using TeldaRex.Application.Properties;
using TeldaRex.Domain.Enums;
using TeldaRex.Domain.Properties;

namespace TeldaRex.App.Components.Shared;

/// <summary>Add, edit or confirm a property's payment plan - typed, or an AI reading of its sheet.</summary>
public class PlanEditor : ComponentBase
{
    /// <summary>
    /// Identifies the property for every service call here: reading its current cost lines, saving
    /// the plan and adding cost lines.
    /// </summary>
    [Parameter, EditorRequired] public Guid PropertyId { get; set; }

    /// <summary>The agreement value, for the amounts the rows are worked out against.</summary>
    [Parameter] public decimal AgreementValue { get; set; }

    /// <summary>The plan being edited, if there is one.</summary>
    [Parameter] public PaymentPlanView? Existing { get; set; }

    /// <summary>An AI reading to confirm rather than type.</summary>
    [Parameter] public PaymentPlanDraft? Draft { get; set; }

    /// <summary>
    /// Raised only after a save whose issues hold no error and whose ticked cost lines have all
    /// been added; what happens next is left to the parent.
    /// </summary>
    [Parameter] public EventCallback OnSaved { get; set; }
    /// <summary>
    /// Bound straight to the Cancel button; nothing is saved or reset before it is raised.
    /// </summary>
    [Parameter] public EventCallback OnCancel { get; set; }

    /// <summary>
    /// Runs once when the component starts, so later changes to Draft or Existing from the parent
    /// do not refill the rows.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // A reading takes precedence over a saved plan. Its kind comes from the saved plan or
        // defaults to ConstructionLinked, because the draft carries no kind of its own. GST falls back
        // from the reading to the saved plan to 5.
        if (Draft is not null)
        {
            _kind = Existing?.Kind ?? PaymentPlanKind.ConstructionLinked;
            _gst = Draft.GstPercent ?? Existing?.GstPercent ?? 5;
            // The reading's own issues are shown before any save; the first save replaces them
            // with the list the service returns.
            _issues = Draft.Issues;
            // Every cost line starts ticked, because CostPick.Add defaults to true.
            _costs.AddRange(Draft.CostLines.Select(c => new CostPick(c)));
            // Dates become DateTime at midnight because the date input binds DateTime?; the
            // reading's confidence and source go along so each row can show its badge and tooltip.
            _rows.AddRange(Draft.Rows.Select(m => new Row
            {
                Order = m.Order,
                Name = m.Name,
                Percent = m.Percent,
                Amount = m.Amount,
                Gst = m.GstApplicable,
                Expected = m.ExpectedDate?.ToDateTime(TimeOnly.MinValue),
                Confidence = m.Confidence,
                SourcePage = m.SourcePage,
                SourceLine = m.SourceLine
            }));
        }
        else if (Existing is not null)
        {
            // A saved plan brings no cost lines, confidence or issues, so the cost panel and the
            // badges stay hidden.
            _kind = Existing.Kind;
            _gst = Existing.GstPercent;
            _rows.AddRange(Existing.Milestones.Select(m => new Row
            {
                Order = m.Order,
                Name = m.Name,
                Percent = m.Percent,
                Amount = m.Amount,
                Gst = m.GstApplicable,
                Expected = m.ExpectedDate?.ToDateTime(TimeOnly.MinValue)
            }));
        }
        else
        {
            // With neither a reading nor a saved plan, _kind still holds its default enum value,
            // so the first template loaded is for that kind.
            await LoadTemplateAsync();
        }
    }

    /// <summary>A cost line from the sheet, and whether it is to be added to the property's costs.</summary>
    private sealed class CostPick
    {
        public CostPick(PlanCostLineDraft line) => Line = line;
        public PlanCostLineDraft Line { get; }
        /// <summary>
        /// Starts ticked, so every line of the reading is added on save unless the user unticks it.
        /// </summary>
        public bool Add { get; set; } = true;
    }

    /// <summary>
    /// Filled only from a reading, and cleared once its ticked lines have been added, which also
    /// hides the cost panel.
    /// </summary>
    private readonly List<CostPick> _costs = new();

    private PaymentPlanKind _kind;
    /// <summary>
    /// 5 holds until a reading or a saved plan sets a rate; the header input edits it, and it
    /// applies to every row whose GST box is ticked.
    /// </summary>
    private decimal _gst = 5;
    /// <summary>
    /// Holds the message of an exception caught while saving; a new save clears it first.
    /// </summary>
    private string? _note;
    /// <summary>
    /// True while a save runs; it disables the Save button so a second click cannot start another
    /// save.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Empty at first, then the reading's issues or those the last save returned; any issue with
    /// IsError stops the save before cost lines and OnSaved.
    /// </summary>
    private IReadOnlyList<PlanIssue> _issues = Array.Empty<PlanIssue>();
    /// <summary>
    /// The editable stages. The table shows them sorted by Order, but the list itself keeps the
    /// order they were added in.
    /// </summary>
    private readonly List<Row> _rows = new();

    private async Task OnKindChangedAsync()
    {
        // The template replaces the rows only when there are none, or when the plan is new. For a
        // saved plan or a reading, changing the kind keeps the rows being checked; on a new plan,
        // rows typed so far are lost.
        if (_rows.Count == 0 || (Existing is null && Draft is null)) await LoadTemplateAsync();
    }

    private async Task LoadTemplateAsync()
    {
        // Clearing first makes the template replace the rows rather than extend them; template
        // rows carry no date, confidence or source.
        _rows.Clear();
        foreach (var m in await Properties.PlanTemplate(_kind))
        {
            _rows.Add(new Row { Order = m.Order, Name = m.Name, Percent = m.Percent, Amount = m.Amount, Gst = m.GstApplicable });
        }
    }

    /// <summary>
    /// Page 3 with line "Plinth" gives "Page 3: Plinth". Without a page only the line shows, and a
    /// null line adds nothing, since string concatenation treats null as empty.
    /// </summary>
    private static string SourceOf(Row r) =>
        (r.SourcePage is { } p ? $"Page {p}: " : "") + r.SourceLine;

    /// <summary>
    /// Same format as the row overload, used for the tooltip on a cost line.
    /// </summary>
    private static string SourceOf(PlanCostLineDraft c) =>
        (c.SourcePage is { } p ? $"Page {p}: " : "") + c.SourceLine;

    /// <summary>
    /// Mutable so that the input binders can write into it directly; it is turned into a PlanRow
    /// for totals and a MilestoneInput for saving.
    /// </summary>
    private sealed class Row
    {
        public int Order { get; set; }
        public string Name { get; set; } = "";
        public decimal? Percent { get; set; }
        public decimal? Amount { get; set; }
        /// <summary>
        /// Rows added by hand start with GST ticked; template and loaded rows take the flag from
        /// their source.
        /// </summary>
        public bool Gst { get; set; } = true;
        public DateTime? Expected { get; set; }

        // From an AI reading; absent on rows typed by hand.
        public double? Confidence { get; set; }
        public int? SourcePage { get; set; }
        public string? SourceLine { get; set; }
    }

    /// <summary>The agreement value the rows are worked out against: the parameter if it is set,
    /// otherwise the one the reading found.</summary>
    private decimal Value =>
        AgreementValue > 0 ? AgreementValue : Draft?.AgreementValue ?? 0m;

    private void AddRow()
    {
        // The next order is one past the highest, not the count: orders 1, 2 and 5 give 6, and an
        // empty list gives 1. The new row starts with no name, percent or amount.
        _rows.Add(new Row { Order = (_rows.Count == 0 ? 0 : _rows.Max(r => r.Order)) + 1 });
    }

    /// <summary>
    /// Adds the ticked cost lines of the sheet to the property's costs. Lines with the same
    /// description and the same sum already on the property are passed over.
    /// </summary>
    private async Task AddCostLinesAsync()
    {
        var picked = _costs.Where(c => c.Add).Select(c => c.Line).ToList();
        // With nothing ticked, the property is not even loaded.
        if (picked.Count == 0) return;

        // Loads the property as of today to read the cost lines it already has.
        var detail = await Properties.GetAsync(Session.HouseholdId, PropertyId, DateOnly.FromDateTime(DateTime.Today));
        // A property that comes back null gives an empty list, so every picked line is added.
        var existing = detail?.CostLines ?? Array.Empty<CostLineView>();

        // existing is read once before the loop, so the check only covers lines already on the
        // property; two identical picked lines are both added.
        foreach (var c in picked)
        {
            // A match needs the same description, ignoring case, and exactly the same amount; the
            // line's Name and Payable are compared because those are the values added below.
            if (existing.Any(e => string.Equals(e.Description, c.Name, StringComparison.OrdinalIgnoreCase)
                                  && e.Amount == c.Payable)) continue;

            // The note records where the line came from. For example, section Extras, amount
            // 100000 and GST 18 give "From the builder's cost sheet: Extras (100,000 + 18% GST)",
            // with digit grouping from the current culture.
            var basis = "From the builder's cost sheet" + (c.Section is { } s ? $": {s}" : "")
                      + (c.GstPercent is { } g ? $" ({c.Amount:#,0} + {g:0.##}% GST)" : "");

            // Payable is the sum recorded on the property, while Amount only appears in the note.
            await Properties.AddCostLineAsync(Session.HouseholdId, PropertyId,
                new CostLineInput(c.Kind, c.Name, c.Payable, Notes: basis,
                    CountsTowardCostBasis: c.CountsTowardCostBasis));
        }
        // Clearing stops a later save from adding the same lines again. If an add throws, this
        // line is not reached and the lines stay for another try, where the duplicate check passes
        // over those already added.
        _costs.Clear();
    }

    /// <summary>A row's payable amount, GST included.</summary>
    private decimal Total(Row r)
    {
        // Converts the row into the validator's PlanRow and lets PaymentPlanValidator.AmountOf
        // work out its base amount against Value. The shown sum therefore follows the same rule
        // for percent and amount that the validator uses.
        var amount = PaymentPlanValidator.AmountOf(new PlanRow(r.Order, r.Name, r.Percent, r.Amount, r.Gst, r.Expected is { } e ? DateOnly.FromDateTime(e) : null), Value);
        // GST is added at the plan-wide rate only when the row's GST box is ticked; otherwise the
        // base amount is the whole total.
        return amount + (r.Gst ? PaymentPlanValidator.GstOn(amount, _gst) : 0m);
    }

    private async Task SaveAsync()
    {
        // _busy disables the Save button, and clearing _note removes the message from an earlier
        // failure.
        _busy = true;
        _note = null;
        try
        {
            // The plan's name is its kind's display label with " plan" appended. Source keeps the
            // reading's source, else the saved plan's, else "Manual".
            var input = new PaymentPlanInput(
                $"{Display.PaymentPlanKindLabel(_kind)} plan", Kind: _kind, GstPercent: _gst,
                Milestones: _rows.Select(r => new MilestoneInput(r.Order, r.Name, r.Percent, r.Amount, r.Gst,
                    r.Expected is { } e ? DateOnly.FromDateTime(e) : null)).ToList(),
                Source: Draft?.Source ?? Existing?.Source ?? "Manual");

            // The service returns the issues it found, and they replace whatever list was shown
            // before.
            var issues = await Properties.SavePlanAsync(Session.HouseholdId, PropertyId, input);
            _issues = issues;
            // Only issues marked as errors stop here. Warnings stay listed while the save goes on.
            if (issues.Any(i => i.IsError)) return; // stays open to be fixed

            // Cost lines are added only after the plan is accepted, so a rejected plan never adds
            // them; OnSaved waits until they are in.
            await AddCostLinesAsync();
            await OnSaved.InvokeAsync();
        }
        catch (Exception ex)
        {
            // Any failure, from the plan save or from a cost line add, is shown as text instead of
            // escaping the handler. When a cost line fails, the plan is already saved.
            _note = ex.Message;
        }
        finally
        {
            // Reset in finally, so the Save button comes back after an error or an early return on
            // issues.
            _busy = false;
        }
    }

    /// <summary>
    /// Session.HouseholdId scopes every service call this component makes.
    /// </summary>
    [Inject] private AppSession Session { get; set; } = default!;
    [Inject] private IPropertyService Properties { get; set; } = default!;

    /// <summary>
    /// The sequence numbers are fixed literals, repeated on each pass of a loop, and Blazor's diff
    /// uses them to match elements between renders. Any new element needs its own unused number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card plan");

        // Head: plan type and GST percentage.
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "plan__head");
        builder.AddMarkupContent(4, "<span class=\"section-label\">Payment plan</span>\r\n        ");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "plan__kind");
        builder.OpenElement(7, "select");
        // The select shows _kind. The binder parses the chosen option back into a PaymentPlanKind
        // before the handler stores it and may reload the template.
        builder.AddAttribute(8, "value", BindConverter.FormatValue(_kind));
        builder.AddAttribute(9, "onchange", EventCallback.Factory.CreateBinder(this,
            new Func<PaymentPlanKind, Task>(async kind =>
            {
                _kind = kind;
                await OnKindChangedAsync();
            }), _kind));
        // Tells the renderer that the binder updates value, so the element's value stays in step
        // with the field.
        builder.SetUpdatesAttributeName("value");
        foreach (var kind in Enum.GetValues<PaymentPlanKind>())
        {
            builder.OpenElement(10, "option");
            // Each option's value is the enum member itself, which the binder turns back into the
            // kind.
            builder.AddAttribute(11, "value", kind);
            builder.AddContent(12, Display.PaymentPlanKindLabel(kind));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(13, "\r\n            ");
        builder.OpenElement(14, "label");
        builder.AddAttribute(15, "class", "field plan__gst");
        builder.AddMarkupContent(16, "<span>GST %</span>");
        builder.OpenElement(17, "input");
        builder.AddAttribute(18, "class", "num");
        builder.AddAttribute(19, "type", "number");
        builder.AddAttribute(20, "step", "0.5");
        // Invariant culture keeps the decimal point a dot in the number input, whatever the user's
        // culture. A new rate changes every ticked row's total on the next render.
        builder.AddAttribute(21, "value", BindConverter.FormatValue(_gst, CultureInfo.InvariantCulture));
        builder.AddAttribute(22, "onchange", EventCallback.Factory.CreateBinder(this,
            (decimal value) => { _gst = value; }, _gst, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Where an AI reading came from, and what it warned about.
        var draft = Draft;
        // Shown only for a reading: where it came from, how sure it was and what it warned about.
        if (draft is not null)
        {
            builder.OpenElement(23, "p");
            builder.AddAttribute(24, "class", "plan__source");
            builder.OpenComponent<Icon>(25);
            // A source starting with "AI" gets the sparkles icon, and any other source gets the
            // file icon.
            builder.AddComponentParameter(26, "Name", draft.Source.StartsWith("AI") ? "sparkles" : "file-text");
            builder.AddComponentParameter(27, "Size", 13d);
            builder.CloseComponent();
            builder.AddMarkupContent(28, "\r\n            ");
            builder.OpenElement(29, "span");
            builder.AddContent(30, "Read by ");
            builder.OpenElement(31, "b");
            builder.AddContent(32, draft.Source);
            builder.CloseElement();
            // Overall confidence is a fraction shown as a whole percentage, so 0.92 reads as 92%
            // in the culture's format. A null confidence adds nothing.
            builder.AddContent(33, draft.OverallConfidence is { } overall ? $" · {overall:P0} sure" : "");
            builder.AddMarkupContent(34, " · check each row against the document, then save.");
            builder.CloseElement();
            builder.CloseElement();

            foreach (var warning in draft.Warnings)
            {
                builder.OpenElement(35, "p");
                builder.AddAttribute(36, "class", "plan__warning");
                builder.OpenComponent<Icon>(37);
                builder.AddComponentParameter(38, "Name", "info");
                builder.AddComponentParameter(39, "Size", 13d);
                builder.CloseComponent();
                builder.AddContent(40, " ");
                builder.AddContent(41, warning);
                builder.CloseElement();
            }
        }

        // The stages.
        if (_rows.Count == 0)
        {
            // Save stays disabled while this message shows, because there are no rows.
            builder.AddMarkupContent(42, "<p class=\"empty plan__empty\">No milestones yet. Pick a plan type for a template, or add stages one by one.</p>");
        }
        else
        {
            builder.OpenElement(43, "table");
            builder.AddAttribute(44, "class", "table plan__table");
            builder.AddMarkupContent(45, "<thead><tr><th>#</th><th>Milestone</th><th class=\"num\">%</th><th class=\"num\">Amount</th><th>GST</th><th>Expected</th><th class=\"num\">Comes to</th><th></th></tr></thead>\r\n            ");
            builder.OpenElement(46, "tbody");
            // Rows are listed sorted by Order, so typing a new order moves the row on the next
            // render.
            foreach (var r in _rows.OrderBy(x => x.Order))
            {
                builder.OpenElement(47, "tr");
                builder.AddAttribute(48, "class", "plan__row");

                builder.OpenElement(49, "td");
                builder.AddAttribute(50, "class", "num");
                builder.OpenElement(51, "input");
                builder.AddAttribute(52, "class", "num plan__order");
                builder.AddAttribute(53, "type", "number");
                builder.AddAttribute(54, "value", BindConverter.FormatValue(r.Order, CultureInfo.InvariantCulture));
                // Any integer is taken as the order, duplicates included; the sort then leaves
                // equal orders in their list order.
                builder.AddAttribute(55, "onchange", EventCallback.Factory.CreateBinder(this,
                    (int value) => { r.Order = value; }, r.Order, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(56, "\r\n                        ");

                builder.OpenElement(57, "td");
                builder.OpenElement(58, "input");
                builder.AddAttribute(59, "class", "plan__name");
                builder.AddAttribute(60, "placeholder", "e.g. 5th slab");
                builder.AddAttribute(61, "value", BindConverter.FormatValue(r.Name));
                builder.AddAttribute(62, "onchange", EventCallback.Factory.CreateBinder(this,
                    (string? value) => { r.Name = value!; }, r.Name));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                if (r.Confidence is { } confidence)
                {
                    builder.OpenElement(63, "span");
                    // Confidence bands: 0.85 and up is high, from 0.6 up to 0.85 is mid, and lower
                    // is low. So 0.9 is high, 0.7 mid and 0.5 low. The tooltip shows the page and
                    // line the row was read from.
                    builder.AddAttribute(64, "class", "plan__conf " + (confidence >= 0.85 ? "plan__conf--high"
                        : confidence >= 0.6 ? "plan__conf--mid" : "plan__conf--low"));
                    builder.AddAttribute(65, "title", SourceOf(r));
                    builder.AddContent(66, confidence.ToString("P0"));
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(67, "\r\n                        ");

                builder.OpenElement(68, "td");
                builder.AddAttribute(69, "class", "num");
                builder.OpenElement(70, "input");
                builder.AddAttribute(71, "class", "num plan__pct");
                builder.AddAttribute(72, "type", "number");
                builder.AddAttribute(73, "step", "0.01");
                // Percent and amount are separate nullable values. Clearing a box sets its value
                // to null, and Total leaves it to the validator which of the two counts.
                builder.AddAttribute(74, "value", BindConverter.FormatValue(r.Percent, CultureInfo.InvariantCulture));
                builder.AddAttribute(75, "onchange", EventCallback.Factory.CreateBinder(this,
                    (decimal? value) => { r.Percent = value; }, r.Percent, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(76, "\r\n                        ");

                builder.OpenElement(77, "td");
                builder.AddAttribute(78, "class", "num");
                builder.OpenElement(79, "input");
                builder.AddAttribute(80, "class", "num plan__amt");
                builder.AddAttribute(81, "type", "number");
                builder.AddAttribute(82, "step", "1");
                builder.AddAttribute(83, "value", BindConverter.FormatValue(r.Amount, CultureInfo.InvariantCulture));
                builder.AddAttribute(84, "onchange", EventCallback.Factory.CreateBinder(this,
                    (decimal? value) => { r.Amount = value; }, r.Amount, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(85, "\r\n                        ");

                builder.OpenElement(86, "td");
                builder.OpenElement(87, "input");
                builder.AddAttribute(88, "class", "plan__gstflag");
                builder.AddAttribute(89, "type", "checkbox");
                // Ticking or unticking decides whether this row's total carries GST.
                builder.AddAttribute(90, "checked", BindConverter.FormatValue(r.Gst));
                builder.AddAttribute(91, "onchange", EventCallback.Factory.CreateBinder(this,
                    (bool value) => { r.Gst = value; }, r.Gst));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(92, "\r\n                        ");

                builder.OpenElement(93, "td");
                builder.OpenElement(94, "input");
                builder.AddAttribute(95, "type", "date");
                // A date input exchanges values as yyyy-MM-dd, and the binder parses the picked
                // value back with the same format.
                builder.AddAttribute(96, "value", BindConverter.FormatValue(r.Expected, "yyyy-MM-dd", CultureInfo.InvariantCulture));
                builder.AddAttribute(97, "onchange", EventCallback.Factory.CreateBinder(this,
                    (DateTime? value) => { r.Expected = value; }, r.Expected, "yyyy-MM-dd", CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(98, "\r\n                        ");

                builder.OpenElement(99, "td");
                builder.AddAttribute(100, "class", "num plan__total");
                // Worked out again on every render from the row's percent, amount and GST flag,
                // the plan's rate and Value.
                builder.AddContent(101, Money.Inr0(Total(r)));
                builder.CloseElement();
                builder.AddMarkupContent(102, "\r\n                        ");

                builder.OpenElement(103, "td");
                builder.OpenElement(104, "button");
                builder.AddAttribute(105, "class", "btn btn--ghost plan__remove");
                // The closure captures this row object, so Remove takes out exactly this row,
                // whatever its Order.
                builder.AddAttribute(106, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _rows.Remove(r); }));
                builder.AddAttribute(107, "title", "Remove");
                builder.AddMarkupContent(108, "✕");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(109, "\r\n            ");

            builder.OpenElement(110, "tfoot");
            builder.OpenElement(111, "tr");
            builder.AddMarkupContent(112, "<td colspan=\"2\">Total</td>");
            builder.OpenElement(113, "td");
            builder.AddAttribute(114, "class", "num");
            // Percents are summed with blanks counted as zero, so rows of 10, 40 and empty show
            // 50%.
            builder.AddContent(115, _rows.Sum(x => x.Percent ?? 0m).ToString("0.##"));
            builder.AddContent(116, "%");
            builder.CloseElement();
            builder.AddMarkupContent(117, "<td></td><td></td><td></td>");
            builder.OpenElement(118, "td");
            builder.AddAttribute(119, "class", "num");
            // The grand total adds up each row's Total, so it includes GST.
            builder.AddContent(120, Money.Inr0(_rows.Sum(Total)));
            builder.CloseElement();
            builder.AddMarkupContent(121, "<td></td>");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        // The sheet's other charges, to be ticked into the property's costs.
        if (_costs.Count > 0)
        {
            // Appears only while _costs holds lines, which is only for a reading whose cost lines
            // have not yet been added.
            builder.OpenElement(122, "div");
            builder.AddAttribute(123, "class", "plan__costs");
            builder.AddMarkupContent(124, "<div class=\"plan__costs-head\"><span class=\"section-label\">Also on the sheet</span>\r\n                <span class=\"plan__costs-hint\">Not stages: ticked ones are added to the property's costs when the plan is saved.</span></div>");
            foreach (var c in _costs)
            {
                builder.OpenElement(125, "label");
                // Unticked lines stay listed but dimmed through plan__cost--off.
                builder.AddAttribute(126, "class", "plan__cost " + (c.Add ? "" : "plan__cost--off"));
                builder.AddAttribute(127, "title", SourceOf(c.Line));
                builder.OpenElement(128, "input");
                builder.AddAttribute(129, "class", "plan__costpick");
                builder.AddAttribute(130, "type", "checkbox");
                // Ticking writes straight into CostPick.Add, which AddCostLinesAsync reads when
                // the plan is saved.
                builder.AddAttribute(131, "checked", BindConverter.FormatValue(c.Add));
                builder.AddAttribute(132, "onchange", EventCallback.Factory.CreateBinder(this,
                    (bool value) => { c.Add = value; }, c.Add));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.AddMarkupContent(133, "\r\n                    ");

                builder.OpenElement(134, "span");
                builder.AddAttribute(135, "class", "plan__cost-what");
                builder.OpenElement(136, "span");
                builder.AddAttribute(137, "class", "plan__cost-name");
                builder.AddContent(138, c.Line.Name);
                builder.CloseElement();
                builder.AddMarkupContent(139, "\r\n                        ");
                builder.OpenElement(140, "span");
                builder.AddAttribute(141, "class", "plan__cost-meta");
                builder.AddContent(142, Display.CostLineKindLabel(c.Line.Kind));
                builder.AddContent(143, c.Line.Section is { } section ? " · " + section : "");
                // Only lines outside the cost basis get a note; the flag goes with the line as
                // CountsTowardCostBasis when it is added.
                builder.AddContent(144, c.Line.CountsTowardCostBasis ? "" : " · not part of the cost basis");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(145, "\r\n                    ");

                builder.OpenElement(146, "span");
                builder.AddAttribute(147, "class", "plan__cost-amt");
                // The payable sum is shown, with the line's GST rate noted under it when it has
                // one.
                builder.AddContent(148, Money.Inr0(c.Line.Payable));
                if (c.Line.GstPercent is { } gst)
                {
                    builder.OpenElement(149, "small");
                    builder.AddContent(150, "incl. ");
                    builder.AddContent(151, gst.ToString("0.##"));
                    builder.AddContent(152, "% GST");
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
        }

        if (_issues.Count > 0)
        {
            // Errors and warnings share one list and are told apart by class and icon.
            builder.OpenElement(153, "ul");
            builder.AddAttribute(154, "class", "plan__issues");
            foreach (var issue in _issues)
            {
                builder.OpenElement(155, "li");
                builder.AddAttribute(156, "class", issue.IsError ? "plan__issue--error" : "plan__issue--warn");
                builder.OpenComponent<Icon>(157);
                builder.AddComponentParameter(158, "Name", issue.IsError ? "alert-triangle" : "info");
                builder.AddComponentParameter(159, "Size", 13d);
                builder.CloseComponent();
                builder.AddContent(160, " ");
                builder.AddContent(161, issue.Message);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        if (_note is not null)
        {
            // Shows the exception message from the last failed save.
            builder.OpenElement(162, "p");
            builder.AddAttribute(163, "class", "set-note");
            builder.AddContent(164, _note);
            builder.CloseElement();
        }

        builder.OpenElement(165, "div");
        builder.AddAttribute(166, "class", "plan__actions");
        builder.OpenElement(167, "button");
        builder.AddAttribute(168, "class", "btn plan__add");
        // Adds an empty stage after the highest order.
        builder.AddAttribute(169, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddRow));
        builder.AddContent(170, "+ Add stage");
        builder.CloseElement();
        builder.AddMarkupContent(171, "\r\n        <span class=\"page-head__spacer\"></span>\r\n        ");
        builder.OpenElement(172, "button");
        builder.AddAttribute(173, "class", "btn");
        // Goes straight to the parent's callback without saving anything.
        builder.AddAttribute(174, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
        builder.AddContent(175, "Cancel");
        builder.CloseElement();
        builder.AddMarkupContent(176, "\r\n        ");
        builder.OpenElement(177, "button");
        builder.AddAttribute(178, "class", "btn btn--accent plan__save");
        builder.AddAttribute(179, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        // Disabled while saving or when there are no rows, so an empty plan is never sent.
        builder.AddAttribute(180, "disabled", _busy || _rows.Count == 0);
        builder.AddContent(181, _busy ? "Saving…" : "Save plan");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.AddMarkupContent(182, "\r\n\r\n");
        // The styles are emitted after the card on every render.
        builder.AddMarkupContent(183, Styles);
    }

    /// <summary>
    /// The phone layout places cells with nth-child, so it depends on the table's column order:
    /// order, name, percent, amount, GST, date, total, remove. Adding or moving a column means
    /// changing these rules too.
    /// </summary>
    private const string Styles = """
        <style>
            .plan__source { display:flex; align-items:center; gap:6px; margin:0 0 8px; color:var(--text-secondary); font-size:var(--step-sm); }
            .plan__warning { display:flex; align-items:flex-start; gap:6px; margin:0 0 6px; color:var(--text-secondary); font-size:var(--step-xs); line-height:1.4; }
            .plan__conf { display:inline-block; margin-left:6px; padding:1px 6px; border-radius:999px; font-family:var(--font-mono); font-size:var(--step-2xs); font-weight:600; letter-spacing:.02em; cursor:help; }
            .plan__conf--high { background:var(--brand-050); color:var(--gain); }
            .plan__conf--mid { background:var(--surface-2); color:var(--text-secondary); }
            .plan__conf--low { background:var(--surface-2); color:var(--red-600); }
            .plan__issues { list-style:none; padding:0; margin:8px 0 0; font-size:var(--step-sm); }
            .plan__issues li { display:flex; align-items:flex-start; gap:6px; margin:0 0 4px; }
            .plan__issue--error { color:var(--red-600); }
            .plan__issue--warn { color:var(--text-secondary); }
            .plan__costs { margin-top:14px; padding:12px 14px; border:1px dashed var(--dashed); border-radius:var(--radius); background:var(--surface-2); }
            .plan__costs-head { display:flex; flex-wrap:wrap; align-items:baseline; gap:4px 10px; margin-bottom:6px; }
            .plan__costs-hint { color:var(--text-tertiary); font-size:var(--step-xs); }
            .plan__cost { display:grid; grid-template-columns:auto 1fr auto; align-items:center; gap:10px; padding:8px 0; border-top:1px solid var(--border); cursor:pointer; }
            .plan__cost:first-of-type { border-top:0; }
            .plan__cost--off .plan__cost-what, .plan__cost--off .plan__cost-amt { opacity:.45; }
            .plan__cost-what { display:flex; flex-direction:column; min-width:0; }
            .plan__cost-name { color:var(--text-strong); font-weight:600; overflow-wrap:anywhere; }
            .plan__cost-meta { color:var(--text-tertiary); font-size:var(--step-xs); }
            .plan__cost-amt { font-family:var(--font-mono); text-align:right; white-space:nowrap; }
            .plan__cost-amt small { display:block; color:var(--text-tertiary); font-size:var(--step-2xs); }
            .plan__actions { display:flex; align-items:center; gap:8px; margin-top:12px; }
            .plan__source { align-items:flex-start; line-height:1.4; }

            /* A phone cannot fit eight columns: each stage becomes a small card - order and name on top,
               % / amount / GST below, then the date, what it comes to and the remove button. */
            @media (max-width: 759px) {
                .plan__table thead { display:none; }
                .plan__table, .plan__table tbody, .plan__table tfoot { display:block; }
                .plan__table tr.plan__row { display:grid; grid-template-columns: 56px 1fr 1fr 44px; gap:6px 8px;
                    padding:10px 0; border-bottom:1px solid var(--border); }
                .plan__table tr.plan__row td { display:block; padding:0; border:0; text-align:left; }
                .plan__row td:nth-child(1) { grid-column:1; grid-row:1; }
                .plan__row td:nth-child(2) { grid-column:2 / 4; grid-row:1; }
                .plan__row td:nth-child(8) { grid-column:4; grid-row:1; }
                .plan__row td:nth-child(8) .btn { width:44px; padding-inline:0; justify-content:center; }
                .plan__row td:nth-child(3) { grid-column:1; grid-row:2; }
                .plan__row td:nth-child(4) { grid-column:2 / 3; grid-row:2; }
                .plan__row td:nth-child(5) { grid-column:3 / 5; grid-row:2; align-self:center; }
                .plan__row td:nth-child(6) { grid-column:1 / 3; grid-row:3; }
                .plan__row td:nth-child(7) { grid-column:3 / 5; grid-row:3; align-self:center; text-align:right; }
                .plan__row input { width:100%; min-width:0; }
                .plan__row td:nth-child(5)::before { content:"GST "; color:var(--text-tertiary); font-size:var(--step-xs); }
                .plan__table tfoot tr { display:flex; justify-content:space-between; padding-top:10px; font-weight:700; }
                .plan__table tfoot td:empty { display:none; }
                .plan__kind { flex-wrap:wrap; }
            }
        </style>
        """;
}
