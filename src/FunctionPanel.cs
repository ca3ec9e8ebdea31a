/*
 * Lets the user insert function calls from a fixed list of names. One Click handler on the panel
 * reads the name from the clicked element's string Tag and calls InsertFunctionCall on the MathBox
 * in the focused segment's Tag. Clicks without a string Tag, or with no focused segment tied to a
 * MathBox, are ignored and left unhandled.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace MathCalc
{
    /// <summary>
    /// PART_FunctionPanel — 사용자가 함수(sin(), cos() 등)를 실수식에 넣을 수 있는 목록.
    /// 버튼을 누르면 현재 포커스된 MathBox의 편집 중인 SegmentTextBox에
    /// 해당 함수 호출을 삽입합니다.
    /// </summary>
    public class FunctionPanel : ItemsControl
    {
        public static readonly IReadOnlyList<string> DefaultFunctions = new[]
        {
            "sin", "cos", "tan",
            "asin", "acos", "atan",
            "sinh", "cosh", "tanh",
            "exp", "sqrt", "ln", "log10",
        };

        static FunctionPanel() =>
            DefaultStyleKeyProperty.OverrideMetadata(typeof(FunctionPanel),
                new FrameworkPropertyMetadata(typeof(FunctionPanel)));

        public FunctionPanel()
        {
            ItemsSource = DefaultFunctions;
            AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnFunctionButtonClick));
        }

        private void OnFunctionButtonClick(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is not FrameworkElement { Tag: string functionName }) return;

            var segment = MathEditorState.FocusedSegment;
            if (segment?.Tag is not MathBox box) return;

            box.InsertFunctionCall(segment, functionName);
            // Marking the event handled stops the click from bubbling further to ancestor
            // elements.
            e.Handled = true;
        }
    }
}
