/*
 * Lists the default operators and, when any item button is clicked, inserts that operator into the
 * segment stored in MathEditorState.FocusedSegment, with a space on each side. A single handler is
 * added for the bubbling Button.ClickEvent. It reads the operator from the clicked element's Tag
 * and the target MathBox from the segment's Tag.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace MathCalc;

public class OperatorPanel : ItemsControl
{
    public static readonly IReadOnlyList<string> DefaultOperators = new[]
    {
        "+",
        "−",
        "×",
        "÷"
    };

    static OperatorPanel()
    {
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(OperatorPanel),
            new FrameworkPropertyMetadata(typeof(OperatorPanel)));
    }

    public OperatorPanel()
    {
        ItemsSource = DefaultOperators;

        AddHandler(
            Button.ClickEvent,
            new RoutedEventHandler(OnOperatorButtonClick));
    }

    private void OnOperatorButtonClick(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is not FrameworkElement source)
        {
            return;
        }

        if (source.Tag is not string operatorText)
        {
            return;
        }

        TextBox? focusedSegment = MathEditorState.FocusedSegment;

        if (focusedSegment?.Tag is not MathBox owner)
        {
            return;
        }

        owner.InsertTextAt(
            focusedSegment,
            " " + operatorText + " ");

        // This is set only after an insert, so ignored clicks keep bubbling.
        e.Handled = true;
    }
}
