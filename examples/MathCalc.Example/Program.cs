using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MathCalc.Example;

/// <summary>
/// One window that hosts the library: the three palettes, buttons for the structures, one MathBox
/// and a line showing its expression.
/// </summary>
internal static class Program
{
    [STAThread]
    private static void Main()
    {
        var box = new MathBox
        {
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(4),
            Margin = new Thickness(2, 8, 2, 8),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        var expression = new TextBlock { Margin = new Thickness(2) };

        // A structure goes in at the caret of the focused segment, in the box that owns it; before
        // any segment has had focus it goes at the end of the box.
        void Insert(UIElement control)
        {
            if (MathEditorState.FocusedSegment is { Tag: MathBox owner } segment)
                owner.InsertControlAt(segment, control);
            else
                box.AppendControl(control);
        }

        var structures = new WrapPanel();
        void AddButton(string text, Action onClick)
        {
            // The buttons take no focus, so the caret stays in the segment.
            var button = new Button { Content = text, Focusable = false, MinWidth = 32, Margin = new Thickness(2) };
            button.Click += (_, _) => onClick();
            structures.Children.Add(button);
        }

        AddButton("a/b", () => Insert(new FractionControl()));
        AddButton("a^b", () => Insert(new PowerControl()));
        AddButton("√", () => Insert(new RootControl()));
        AddButton("x^", () =>
        {
            if (MathEditorState.FocusedSegment is { Tag: MathBox owner } segment)
                owner.TryInsertExponentControl(segment);
        });
        AddButton("Clear", box.Clear);

        MathEditorState.Changed += () =>
        {
            try
            {
                expression.Text = box.ToExpression();
            }
            catch (MathInputException ex)
            {
                expression.Text = ex.Message;
            }
        };

        var content = new StackPanel { Margin = new Thickness(8) };
        content.Children.Add(new OperatorPanel());
        content.Children.Add(new FunctionPanel());
        content.Children.Add(new ConstantPanel());
        content.Children.Add(structures);
        content.Children.Add(box);
        content.Children.Add(expression);

        new Application().Run(new Window { Title = "MathCalc", Content = content, Width = 640, Height = 360 });
    }
}
