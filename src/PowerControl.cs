/*
 * Edits a power as two MathBoxes, a base and an exponent. Once the template is applied, each box
 * is placed into its content presenter. Both boxes are then turned into one fully parenthesized
 * expression.
 */
using System.Windows;
using System.Windows.Controls;

namespace MathCalc;

[TemplatePart(Name = PartBaseHost, Type = typeof(ContentPresenter))]
[TemplatePart(Name = PartExpHost, Type = typeof(ContentPresenter))]
public class PowerControl : Control, IMathControl
{
    private const string PartBaseHost = "PART_BaseHost";
    private const string PartExpHost = "PART_ExpHost";

    public MathBox BaseBox { get; } = new MathBox();
    public MathBox ExponentBox { get; } = new MathBox();

    public MathBox FirstBox => BaseBox;
    public MathBox LastBox => ExponentBox;

    static PowerControl()
    {
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(PowerControl),
            new FrameworkPropertyMetadata(typeof(PowerControl)));
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        // If a template part is missing, it is skipped and that box is left without a host.
        if (GetTemplateChild(PartBaseHost) is ContentPresenter baseHost)
        {
            baseHost.Content = BaseBox;
        }

        if (GetTemplateChild(PartExpHost) is ContentPresenter expHost)
        {
            expHost.Content = ExponentBox;
        }
    }

    /// <summary>
    /// The base is checked before the exponent, so only the first empty box is reported. For
    /// example, if the boxes give 2 and x+1, the result is ((2)^(x+1)).
    /// </summary>
    public string ToExpression()
    {
        if (BaseBox.IsEmpty)
        {
            throw new MathInputException("지수의 밑이 비어 있습니다.", BaseBox);
        }

        if (ExponentBox.IsEmpty)
        {
            throw new MathInputException("지수가 비어 있습니다.", ExponentBox);
        }

        return $"(({BaseBox.ToExpression()})^({ExponentBox.ToExpression()}))";
    }
}
