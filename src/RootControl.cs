/*
 * Edits a radical with an optional index box and a required radicand box, and hosts both in
 * template presenters. It also stretches the template's hook Viewbox to match the radicand's
 * rendered height. The expression becomes sqrt(radicand) when the index is empty, and root(index,
 * radicand) otherwise.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace MathCalc;

[TemplatePart(Name = PartIdxHost, Type = typeof(ContentPresenter))]
[TemplatePart(Name = PartRadHost, Type = typeof(ContentPresenter))]
[TemplatePart(Name = PartHook, Type = typeof(Viewbox))]
public class RootControl : Control, IMathControl
{
    private const string PartIdxHost = "PART_IdxHost";
    private const string PartRadHost = "PART_RadHost";
    private const string PartHook = "PART_Hook";
    /// <summary>
    /// This is the lowest hook height, so a short radicand still gets a visible sign.
    /// </summary>
    private const double MinHookHeight = 20.0;

    /// <summary>
    /// Only this box is created with AllowEmpty set, and a blank index selects the square-root
    /// form.
    /// </summary>
    public MathBox IndexBox { get; } = new MathBox { AllowEmpty = true };
    public MathBox RadicandBox { get; } = new MathBox();

    public MathBox FirstBox => RadicandBox;
    public MathBox LastBox => RadicandBox;
    
    private Viewbox? _hook;

    static RootControl()
    {
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(RootControl),
            new FrameworkPropertyMetadata(typeof(RootControl)));
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        if (GetTemplateChild(PartIdxHost) is ContentPresenter idxHost)
        {
            idxHost.Content = IndexBox;
        }

        if (GetTemplateChild(PartRadHost) is ContentPresenter radHost)
        {
            radHost.Content = RadicandBox;
            radHost.SizeChanged += RadHost_SizeChanged;
        }

        _hook = GetTemplateChild(PartHook) as Viewbox;
    }

    private void RadHost_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (_hook == null) return;

        // For example, a radicand 12 high gets a hook 20 high, and one 35 high gets a hook 35
        // high.
        _hook.Height = Math.Max(MinHookHeight, e.NewSize.Height);
    }

    /// <summary>
    /// The radicand is checked first, so an empty radicand throws even when an index is present.
    /// For example, index 3 and radicand 8 give root((3), (8)).
    /// </summary>
    public string ToExpression()
    {
        if (RadicandBox.IsEmpty)
        {
            throw new MathInputException("루트 안이 비어 있습니다.", RadicandBox);
        }

        string radicand = RadicandBox.ToExpression();

        if (IndexBox.IsEmpty)
        {
            return $"sqrt({radicand})";
        }

        string indexExpr = IndexBox.ToExpression();
        return $"root(({indexExpr}), ({radicand}))";
    }
}
