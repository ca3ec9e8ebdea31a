/*
 * Builds a fraction from two MathBoxes, both set to centered segment alignment. When the template
 * is applied, they are placed into the PART_NumHost and PART_DenHost parts, and a missing part
 * leaves that box unhosted. ToExpression validates the numerator and then the denominator, and
 * wraps both in parentheses.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace MathCalc
{
    [TemplatePart(Name = PartNumHost, Type = typeof(ContentPresenter))]
    [TemplatePart(Name = PartDenHost, Type = typeof(ContentPresenter))]
    public class FractionControl : Control, IMathControl
    {
        private const string PartNumHost = "PART_NumHost";
        private const string PartDenHost = "PART_DenHost";

        public MathBox Numerator { get; } = new();
        public MathBox Denominator { get; } = new();

        public MathBox FirstBox => Numerator;
        public MathBox LastBox => Denominator;

        public FractionControl()
        {
            Numerator.SegmentAlignment = TextAlignment.Center;
            Denominator.SegmentAlignment = TextAlignment.Center;
        }

        static FractionControl() =>
            DefaultStyleKeyProperty.OverrideMetadata(typeof(FractionControl),
                new FrameworkPropertyMetadata(typeof(FractionControl)));

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            if (GetTemplateChild(PartNumHost) is ContentPresenter numHost)
                numHost.Content = Numerator;

            if (GetTemplateChild(PartDenHost) is ContentPresenter denHost)
                denHost.Content = Denominator;
        }

        public string ToExpression()
        {
            string num = Require(Numerator, "분자");
            string den = Require(Denominator, "분모");
            // If the boxes yield 1+x and 2, the result is ((1+x)/(2)). The outer and inner
            // parentheses keep surrounding operators from splitting the fraction.
            return $"(({num})/({den}))";
        }

        /// <summary>
        /// Throws MathInputException naming the part and carrying the empty box. The numerator is
        /// checked first, so when both are empty the error names the numerator.
        /// </summary>
        private static string Require(MathBox box, string name)
        {
            if (box.IsEmpty)
                throw new MathInputException($"분수의 {name}가 비어 있습니다.", box);
            return box.ToExpression();
        }
    }
}
