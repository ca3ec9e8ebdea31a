/*
 * Inserts math constants as text. The panel lists DefaultConstants, and one Click handler catches
 * clicks bubbling up from any button among its items. It reads the constant from the clicked
 * element's string Tag and inserts it, with one leading space, into the MathBox held in the Tag of
 * MathEditorState.FocusedSegment.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace MathCalc
{
    /// <summary>
    /// PART_ConstantPanel — 상수(π, e, θ…) 삽입 팔레트.
    /// FunctionPanel와 UX를 일관되게 맞춤 — 버튼은 FocusedSegment에 "상수 문자열"
    /// (앞에 공백 1칸)을 InsertTextAt로 삽입합니다.
    /// </summary>
    public class ConstantPanel : ItemsControl
    {
        public static readonly IReadOnlyList<string> DefaultConstants = new[] { "π", "e", "θ" };

        static ConstantPanel() =>
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ConstantPanel),
                new FrameworkPropertyMetadata(typeof(ConstantPanel)));

        public ConstantPanel()
        {
            ItemsSource = DefaultConstants;
            // The handler is registered on the panel itself, so it receives ButtonBase.Click from
            // every button in the generated items without wiring each one.
            AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnConstantButtonClick));
        }

        private void OnConstantButtonClick(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is not FrameworkElement { Tag: string constant }) return;

            var segment = MathEditorState.FocusedSegment;
            if (segment?.Tag is not MathBox box) return;

            box.InsertTextAt(segment, $" {constant}");
            e.Handled = true;
        }
    }
}
