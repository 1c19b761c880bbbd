using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ResturantOperatingSystem.Desktop.Components.Shared;

/// <summary>
/// A select list that keeps no selection of its own: it shows the option whose Value equals
/// SelectedValue (else the Placeholder) and reports a choice through SelectedValueChanged, so the
/// parent decides what is selected after the change.
/// </summary>
public class InlineSelect : ComponentBase
{
    [Parameter]
    public string? SelectedValue { get; set; }

    [Parameter]
    public EventCallback<string> SelectedValueChanged { get; set; }

    [Parameter]
    public IReadOnlyList<InlineSelectOption> Options { get; set; } = Array.Empty<InlineSelectOption>();

    [Parameter]
    public string? Placeholder { get; set; }

    [Parameter]
    public string? ContainerClass { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var selected = Options.Any(x => x.Value == SelectedValue) ? SelectedValue : string.Empty;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", ContainerClass);
        builder.OpenElement(2, "select");
        builder.AddAttribute(3, "class", "form-select");
        builder.AddAttribute(4, "value", selected);
        builder.AddAttribute(5, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnChangeAsync));
        // The renderer records the chosen value, so a parent that keeps its old value (a refused
        // change) puts the old option back on the next render.
        builder.SetUpdatesAttributeName("value");

        // The placeholder shows when nothing matches; it cannot be chosen again.
        if (!Options.Any(x => x.Value == string.Empty))
        {
            builder.OpenElement(6, "option");
            builder.AddAttribute(7, "value", string.Empty);
            builder.AddAttribute(8, "disabled", true);
            builder.AddAttribute(9, "hidden", true);
            builder.AddContent(10, Placeholder);
            builder.CloseElement();
        }

        foreach (var option in Options)
        {
            builder.OpenElement(11, "option");
            builder.AddAttribute(12, "value", option.Value);
            builder.AddAttribute(13, "disabled", option.Disabled);
            builder.AddContent(14, option.Label);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private Task OnChangeAsync(ChangeEventArgs args)
    {
        return SelectedValueChanged.InvokeAsync(args.Value?.ToString() ?? string.Empty);
    }
}
