/*
 * Hosts a MathBox as an exponent inside the PART_ExpHost template part and shifts that part upward
 * as the box grows. OnApplyTemplate places the box, records the part's original top margin and
 * subscribes to the box's size changes. Each resize recomputes the top margin from that recorded
 * value. ToExpression yields only the ^(…) part, with no base.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace MathCalc
{
    /// <summary>
    /// x^ 구조 — 지수(ExponentBox)를 담는 MathBox.
    /// 지수 상자가 한 줄 높이보다 커지면 그 초과분에 비례해 지수를 위로 올립니다.
    /// </summary>
    [TemplatePart(Name = PartExpHost, Type = typeof(ContentPresenter))]
    public class ExponentControl : Control, IMathControl
    {
        private const string PartExpHost = "PART_ExpHost";

        /// <summary>지수 한 줄의 기준 높이(px).</summary>
        private const double BaselineExponentHeight = 22d;

        /// <summary>기준 높이를 넘는 높이 중 위로 올리는 비율.</summary>
        private const double ExponentScale = 0.7;

        private ContentPresenter? _expHost;
        private double _baseTopMargin;

        static ExponentControl() =>
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ExponentControl),
                new FrameworkPropertyMetadata(typeof(ExponentControl)));

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (GetTemplateChild(PartExpHost) is ContentPresenter expHost)
            {
                expHost.Content = ExponentBox;
                _expHost = expHost;
                // The original margin is stored once, so each resize computes from it instead of
                // compounding earlier shifts.
                _baseTopMargin = expHost.Margin.Top;
                ExponentBox.SizeChanged += ExponentBox_SizeChanged;
            }
        }

        private void ExponentBox_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_expHost is null) return;

            // Example: a 40px-tall box gives extraHeight 18 and top = base − 12.6. A box 22px or
            // shorter keeps the base margin.
            double extraHeight = Math.Max(0d, e.NewSize.Height - BaselineExponentHeight);
            double top = _baseTopMargin - extraHeight * ExponentScale;
            Thickness margin = _expHost.Margin;
            _expHost.Margin = new Thickness(margin.Left, top, margin.Right, margin.Bottom);
        }

        public MathBox ExponentBox { get; } = new();

        public MathBox FirstBox => ExponentBox;
        public MathBox LastBox => ExponentBox;

        public string ToExpression()
        {
            // An empty exponent raises MathInputException carrying the box instead of producing
            // "^()".
            if (ExponentBox.IsEmpty)
                throw new MathInputException("지수가 비어 있습니다.", ExponentBox);
            return $"^({ExponentBox.ToExpression()})";
        }
    }
}
