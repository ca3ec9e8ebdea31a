/*
 * Hosts an editable math expression as a horizontal row of children inside the templated PART_Root
 * panel: plain TextBox segments, with math controls (IMathControl) placed between them. Inserting
 * a control splits the focused segment at the caret, so the text after the caret lands in a new
 * segment behind the control. Key handlers move the caret across segment edges, into a
 * neighbouring control's FirstBox or LastBox, and out to the enclosing MathBox through TryExit.
 * Mouse handlers turn a drag into a selection; one that spans several children is kept in
 * _selStart/_selEnd, with the static SelectionOwner naming the box that holds it. ToExpression
 * joins segments and control expressions into one string, and edits are reported through
 * MathEditorState.RaiseChanged.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace MathCalc;

/// <summary>
/// 커서 이동이 가능한 편집영역. (폰트)
/// </summary>

[TemplatePart(Name = "PART_Root", Type = typeof(Panel))]
public class MathBox : Control
{
    //--- 필드 ---
    //전역 싱글톤 필드
    public static MathBox? SelectionOwner { get; private set; }
    /// <summary>
    /// True only while the selection spans more than one child. SetSelection sets it, and
    /// ClearSelection or a single-segment selection resets it.
    /// </summary>
    public bool HasCrossSelection => _hasCrossSelection;

    private const string PartRoot = "PART_Root";
    /// <summary>
    /// Painted behind the root panel by UpdateEmptyHint when the box is empty and AllowEmpty is
    /// false.
    /// </summary>
    private static readonly Brush EmptyHintBrush =
        new SolidColorBrush(Color.FromArgb(255, 232, 238, 251));
    private Panel? _root;
    /// <summary>
    /// Applies the template on first access, so callers that run before the control loads still get
    /// the panel. It throws if no PART_Root exists even after that.
    /// </summary>
    private Panel? Root
    {
        get
        {
            if (_root is null) ApplyTemplate();
            return _root ?? throw new InvalidOperationException(
                $"'{PartRoot}' 템플릿 파츠를 적용할 수 없습니다. " +
                $"Generic.xaml에 MathBox 스타일이 없거나 " +
                $"DefaultStyleKey 설정이 누락되었을 수 있습니다.");
        }
    }

    /// <summary>
    /// Changing the value re-runs UpdateEmptyHint through OnAllowEmptyChanged. CreateSegment also
    /// reads it to pick a segment's MinWidth.
    /// </summary>
    public static readonly DependencyProperty AllowEmptyProperty =
        DependencyProperty.Register(nameof(AllowEmpty), typeof(bool),
        typeof(MathBox), new(false, OnAllowEmptyChanged));

    /// <summary>
    /// Each segment binds its TextAlignment to this property in CreateSegment, so a later change
    /// reaches existing segments.
    /// </summary>
    public static readonly DependencyProperty SegmentAlignmentProperty =
        DependencyProperty.Register(nameof(SegmentAlignment), typeof(TextAlignment), 
        typeof(MathBox), new(TextAlignment.Left));

    /// <summary>
    /// The (child index, char index) under the pointer when the left button went down, computed by
    /// HitTestPosition.
    /// </summary>
    private (int, int) _dragAnchor;
    /// <summary>
    /// Set on mouse down and cleared by EndDrag. Move events are ignored while it is false.
    /// </summary>
    private bool _dragging;
    /// <summary>
    /// Stays false until the pointer reaches a position different from the anchor, so a plain click
    /// never creates a selection.
    /// </summary>
    private bool _dragMoved;
    /// <summary>
    /// Ordered endpoints of a cross-segment selection, with start never after end. They are read by
    /// Ctrl+X and DeleteCrossSelection and only mean something while _hasCrossSelection is true.
    /// </summary>
    private (int seg, int ch) _selStart, _selEnd;
    private bool _hasCrossSelection;
    /// <summary>
    /// Each adorner is stored with the layer it was added to, so ClearHighlight can remove it from
    /// that same layer.
    /// </summary>
    private readonly List<(AdornerLayer layer, Adorner adorner)> _selectionAdorners = [];

    static MathBox()
    {
        // Makes WPF look up the MathBox style, which must supply the PART_Root panel.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(MathBox),
            new FrameworkPropertyMetadata(typeof(MathBox)));
        // Segments bind their FontSize to this control, so this default of 15 reaches every
        // segment.
        FontSizeProperty.OverrideMetadata(typeof(MathBox), 
            new FrameworkPropertyMetadata(15.0));
    }

    public MathBox()
    {
        // The hint is refreshed on load because AllowEmpty and the content may have been set
        // before the template existed.
        Loaded += (_, _) => UpdateEmptyHint();
        // Preview (tunnelling) events reach this box before the inner TextBox sees the mouse, so
        // clicks and drags can be intercepted first.
        PreviewMouseLeftButtonDown += MathBox_PreviewMouseLeftButtonDown;
        PreviewMouseMove += MathBox_PreviewMouseMove;
        PreviewMouseLeftButtonUp += MathBox_PreviewMouseLeftButtonUp;
    }

    /// <summary> 모든 내용을 지우고 빈 세그먼트 하나로 초기화. </summary>
    public void Clear()
    {
        // The selection is cleared first so no adorners or stored endpoints outlive the children
        // they point to.
        ClearSelection();
        Root!.Children.Clear();
        Root.Children.Add(CreateSegment(string.Empty));
        UpdateEmptyHint();
        MathEditorState.RaiseChanged();
    }

    /// <summary> 드래그 시작 위치를 기록하고, 세그먼트 밖을 클릭하면 마우스의 X좌표와 
    /// 가장 가까운 세그먼트에 포커스를 준다. </summary>
    private void MathBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Any cross selection, in any MathBox, is dropped when a new press starts.
        SelectionOwner?.ClearSelection();

        // Before the template is applied there is no panel to hit-test against.
        if (_root is null) return;

        if (e.OriginalSource is DependencyObject src)
        {
            // Preview events tunnel through every enclosing MathBox. Only the innermost box that
            // contains the clicked element handles the press, so outer boxes do not record their
            // own anchors.
            var ownerBox = FindAncestorMathBox(src);
            if (ownerBox is not null && ownerBox != this) return;
        }

        // The anchor is recorded even when the click lands on a TextBox, so a drag that starts
        // there can still extend across segments.
        _dragAnchor = HitTestPosition(e.GetPosition(_root));
        _dragging = true;
        _dragMoved = false;

        // A click on a segment is left to the TextBox to place the caret. The hit element is
        // usually a part inside the TextBox's template, so its ancestors are checked too.
        for (var d = e.OriginalSource as DependencyObject; d is not null && d != this; d = VisualTreeHelper.GetParent(d))
            if (d is TextBox) return;

        var point = e.GetPosition(_root);

        // 클릭한 지점에 가장 가까운 편집 가능 세그먼트를 찾기
        TextBox? nearestSeg = null;
        // Only TextBox segments are candidates, measured by horizontal distance to their centre.
        // Example: centres at X=10 and X=60 with a click at X=40 give distances 30 and 20, so the
        // second wins; on a tie the strict comparison keeps the earlier one.
        var minDist = double.MaxValue;

        foreach (var seg in _root.Children.OfType<TextBox>()) 
        {
            var segPoint = seg.TranslatePoint(new Point(0, 0), _root);
            var centerX = segPoint.X + seg.ActualWidth / 2;
            var dist = Math.Abs(point.X - centerX);
            
            if (dist < minDist) 
            { 
                minDist = dist; 
                nearestSeg = seg; 
            }
        }

        if (nearestSeg is not null)
        {
            nearestSeg.Focus();
            var localpoint = e.GetPosition(nearestSeg);
            // 클릭한 지점이 세그먼트의 왼쪽 절반이면 맨 앞, 아니면 맨 뒤로 캐럿 옮기기.
            nearestSeg.CaretIndex = 
                localpoint.X < nearestSeg.ActualWidth / 2 
                ? 0 
                : nearestSeg.Text.Length;
            // SubTree capture keeps move and up events coming while the pointer leaves the box
            // during the drag; EndDrag releases it.
            Mouse.Capture(this, CaptureMode.SubTree);
            e.Handled = true;
        }
    }

    /// <summary>
    /// 클릭한 객체에서 시작해 비주얼 트리를 따라 올라가며
    /// 가장 가까운 MathBox를 찾는다.
    /// </summary>
    static MathBox? FindAncestorMathBox(DependencyObject start)
    {
        // The start element itself is checked first, so clicking directly on a MathBox returns
        // that box.
        for (var e = start; e is not null; e = VisualTreeHelper.GetParent(e))
            if (e is MathBox mb) return mb;
        return null;
    }

    /// <summary> true이면 비어 있어도 빈 칸 힌트를 표시하지 않는다. </summary>
    public bool AllowEmpty
    {
        get => (bool)GetValue(AllowEmptyProperty);
        set => SetValue(AllowEmptyProperty, value);
    }

    private static void OnAllowEmptyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((MathBox)d).UpdateEmptyHint();

    /// <summary> Segment Center, Left, Right </summary>
    public TextAlignment SegmentAlignment
    {
        get => (TextAlignment)GetValue(SegmentAlignmentProperty);
        set => SetValue(SegmentAlignmentProperty, value);
    }

    /// <summary> 템플릿이 적용될 때 호출되어 루트 패널에 빈 세그먼트를 만든다. </summary>
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // Throws when the template has no Panel named PART_Root.
        _root = GetTemplateChild(PartRoot) as Panel
            ?? throw new InvalidOperationException($"템플릿에 '{PartRoot}' 파츠가 없습니다.");
        // Re-applying the template throws away earlier content; the box restarts with one empty
        // segment.
        _root.Children.Clear();   //같은 곳에 새 세그먼트 만들기.
        _root.Children.Add(CreateSegment(string.Empty));
        UpdateEmptyHint();
    }

    private TextBox CreateSegment(string text)
    {
        // Tag points back to the owning MathBox. MinWidth keeps an empty segment wide enough to
        // click and hold the caret.
        var seg = new TextBox 
            {   //각 태그 요소 태그의 주인 MathBox
                Text = text,
                MinWidth = AllowEmpty ? 8 : 10, 
                BorderThickness = new(0), 
                Background = Brushes.Transparent,
                VerticalAlignment = VerticalAlignment.Center, 
                VerticalContentAlignment = VerticalAlignment.Center, 
                Padding = new(0),
                FontFamily = new("Cambria Math"), 
                Tag = this,
                IsInactiveSelectionHighlightEnabled = true
            };

        // Bindings rather than copied values, so later FontSize and SegmentAlignment changes on
        // the box reach every segment.
        seg.SetBinding(TextBox.FontSizeProperty, new Binding(nameof(FontSize)) { Source = this });
        seg.SetBinding(TextBox.TextAlignmentProperty, new Binding(nameof(SegmentAlignment)) { Source = this });

        // The shared MathEditorState remembers the segment that last received keyboard focus.
        seg.GotKeyboardFocus += (s, _) => MathEditorState.FocusedSegment = (TextBox)s;
        // Every text edit refreshes the empty hint and raises the shared change notification.
        seg.TextChanged += (_, _) => { UpdateEmptyHint(); MathEditorState.RaiseChanged(); };
        seg.PreviewKeyDown += Segment_PreviewKeyDown;
        seg.PreviewTextInput += Segment_PreviewTextInput;

        return seg;
    }

    /// <summary> 제어(클래스)를 인덱스에 체움. </summary>
    public void InsertControlAt(TextBox segment, UIElement control)
    {
        // A segment that is not a direct child of this box causes the control to be appended at
        // the end instead.
        var index = Root!.Children.IndexOf(segment);
        if (index < 0) { AppendControl(control); return; }

        // Splits the segment at the caret. Example: "12+3" with the caret at 3 keeps "12+" in
        // place, inserts the control after it, and puts "3" in a new segment behind the control.
        var caret = segment.CaretIndex;
        var left = segment.Text[..caret];
        var right = segment.Text[caret..];

        segment.Text = left;
        Root.Children.Insert(index + 1, control);
        Root.Children.Insert(index + 2, CreateSegment(right));

        UpdateEmptyHint();
        MathEditorState.RaiseChanged();

        // Moves the caret into the new control so the user can type in it straight away.
        FocusFirstBoxWhenReady(control);
    }

    /// <summary> 제어(클래스)를 끝에 더하고 그 뒤에 빈 세그먼트를 넣음. </summary>
    public void AppendControl(UIElement control)
    {
        Root!.Children.Add(control);
        // The trailing empty segment gives the caret a place to land after the control.
        Root.Children.Add(CreateSegment(string.Empty));

        UpdateEmptyHint();
        MathEditorState.RaiseChanged();

        FocusFirstBoxWhenReady(control);
    }

    /// <summary> 컨트롤이 로드된 뒤(이미 로드되었으면 즉시) 컨트롤의 
    /// FirstBox에 FocusFirst()를 호출. </summary>
    private static void FocusFirstBoxWhenReady(UIElement control)
    {
        // Elements that are not IMathControl receive no focus.
        if (control is not IMathControl mc) return;

        // Before loading, the control's boxes may not be ready, so focusing waits for Loaded. The
        // handler removes itself, so it runs only once.
        if (control is FrameworkElement fe && !fe.IsLoaded)
        {
            RoutedEventHandler? onLoaded = null;
            onLoaded = (_, _) => { fe.Loaded -= onLoaded; mc.FirstBox.FocusFirst(); };
            fe.Loaded += onLoaded;
        }
        else
        {
            mc.FirstBox.FocusFirst();
        }
    }

    public void InsertTextAt(TextBox segment, string text)
    {
        var caret = segment.CaretIndex;
        // The text is inserted at the caret, and the caret is placed right after it.
        segment.Text = segment.Text.Insert(caret, text);
        segment.CaretIndex = caret + text.Length;
        segment.Focus();
    }

    public void FocusFirst() 
    {
        // First() and Last() throw if the panel holds no TextBox.
        var first = Root!.Children.OfType<TextBox>().First();
        first.Focus(); 
        first.CaretIndex = 0;
    }
    public void FocusLast() 
    {
        var last = LastSegment();
        last.Focus(); 
        last.CaretIndex = last.Text.Length;
    }
    public TextBox LastSegment() => 
        Root!.Children.OfType<TextBox>().Last();

    /// <summary>
    /// True before the template is applied. Otherwise it is true only when there is no math control
    /// and every segment is blank; a single segment holding "  " counts as empty.
    /// </summary>
    public bool IsEmpty => _root is null 
        || (!Root!.Children.OfType<UIElement>().Any(c => c is IMathControl) 
            && Root.Children.OfType<TextBox>().All(t => string.IsNullOrWhiteSpace(t.Text)));

    /// <summary> '-'를 입력 &gt; '−' </summary>
    private void Segment_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // With a cross selection, typed text replaces it: the selection is deleted, its remaining
        // text is merged into the first segment, and the symbol is inserted there.
        if (_hasCrossSelection)
        {
            var symbol = e.Text == "-" ? "−" : e.Text;

            if(DeleteCrossSelection() is { } seg) InsertTextAt(seg, symbol);

            e.Handled = true;
            return;
        }
        // Outside a selection only '-' is intercepted. It becomes the minus sign '−', which
        // NormalizeSymbols turns back into '-' in ToExpression.
        if (e.Text != "-") return;
        var tb = (TextBox)sender;
        var caret = tb.CaretIndex;
        tb.Text = tb.Text.Insert(caret, "−");
        tb.CaretIndex = caret + 1;
        e.Handled = true;
    }

    /// <summary>
    /// 캐럿을 한 칸 왼쪽 또는 오른쪽으로 옮긴다.
    /// 선택 영역이 있으면 그 끝으로 접고, 세그먼트 경계에 닿으면
    /// 이웃 세그먼트나 이웃 서식의 FirstBox/LastBox로 이동하며,
    /// MathBox의 끝이면 상위 MathBox로 빠져나간다.
    /// 이동했으면 true 반환.
    /// </summary>
    public bool MoveCaret(TextBox tb, bool toLeft)
    {
        // Returns false when tb is null or not a direct child of this box.
        if (tb is null) return false;
        var idx = Root!.Children.IndexOf(tb);
        if (idx < 0) return false;

        tb.Focus();

        // An existing selection collapses to its left or right edge instead of moving the caret.
        if (tb.SelectionLength > 0)
        {
            var collapse = toLeft ? tb.SelectionStart : tb.SelectionStart + tb.SelectionLength;
            tb.Select(collapse, 0);
            tb.CaretIndex = collapse;
            return true;
        }

        if (toLeft)
        {
            // Inside the text the caret moves by one character. At the edge it moves to the
            // neighbour, or leaves the box through TryExit.
            if (tb.CaretIndex > 0) { tb.CaretIndex--; return true; }

            if (idx > 0)
            {
                if (Root.Children[idx - 1] is TextBox prev) 
                { 
                    prev.Focus(); 
                    prev.CaretIndex = prev.Text.Length; 
                    return true; 
                }

                if (Root.Children[idx - 1] is IMathControl prevCtrl) 
                { 
                    prevCtrl.LastBox.FocusLast(); 
                    return true; 
                }
            }
            return TryExit(toLeft: true);
        }

        if (tb.CaretIndex < tb.Text.Length) { tb.CaretIndex++; return true; }

        if (idx < Root.Children.Count - 1)
        {
            if (Root.Children[idx + 1] is TextBox next) 
            { 
                next.Focus(); 
                next.CaretIndex = 0; 
                return true; 
            }

            if (Root.Children[idx + 1] is IMathControl nextCtrl) 
            { 
                nextCtrl.FirstBox.FocusFirst(); 
                return true; 
            }
        }
        return TryExit(toLeft: false);
    }

    /// <summary> 세그먼트 경계에서의 Back, Left, Right 키와 교차 선택 편집을 처리. </summary>
    private void Segment_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var tb = (TextBox)sender;                         
        var idx = Root!.Children.IndexOf(tb);                  
        var atStart = tb.CaretIndex == 0 && tb.SelectionLength == 0;
        var atEnd = tb.CaretIndex == tb.Text.Length && tb.SelectionLength == 0;

        // Requires Ctrl alone; Ctrl+Shift+A is left to the TextBox.
        if (e.Key == Key.A && Keyboard.Modifiers == ModifierKeys.Control)
        {
            SelectAllSegments();
            e.Handled = true; 
            return;
        }

        if (_hasCrossSelection)
        {
            var isCtrl = Keyboard.Modifiers == ModifierKeys.Control;
            if (e.Key is Key.Back or Key.Delete || isCtrl && e.Key == Key.X)
            {
                // Ctrl+X first copies the selection as text: the selected text of each segment and
                // each control's expression. A control with an empty box has no expression, so the
                // selection is then left in place rather than lost.
                if (e.Key == Key.X)
                {
                    // Example: with the selection from (0,2) to (2,1) over ["ab+c", control,
                    // "de"], the copied text is "+c", then the control's expression, then "d".
                    var (sSeg, sCh) = _selStart;
                    var (eSeg, eCh) = _selEnd;
                    var text = new System.Text.StringBuilder();
                    try
                    {
                        for (var i = sSeg; i <= eSeg; i++)
                            text.Append(Root.Children[i] switch
                            {
                                TextBox seg => seg.Text[(i == sSeg ? sCh : 0)..(i == eSeg ? eCh : seg.Text.Length)],
                                IMathControl ctrl => ctrl.ToExpression(),
                                _ => ""
                            });
                    }
                    catch (MathInputException) { e.Handled = true; return; }
                    // Runs only after every part has built its expression, so a failure leaves
                    // both the clipboard and the selection unchanged.
                    Clipboard.SetText(text.ToString());
                }
                DeleteCrossSelection(); e.Handled = true; return;
            }
            // Navigation keys drop the cross selection and then fall through to normal caret
            // handling below.
            if (e.Key is Key.Escape or Key.End or Key.Home or 
                Key.Left or Key.Up or Key.Right or Key.Down) ClearSelection();
        }

        // Back: 캐럿이 경계조건(왼쪽 끝)에 도달하려 하면
        // 수신한 세그먼트(tb)를 상위 MathBox(idx).Root
        // .Children[idx - 1]을 확인한다.
        if (e.Key == Key.Back && atStart && idx > 0)
        {
            // Backspace at the start of a segment joins it with a preceding segment; no character
            // is deleted.
            if (Root.Children[idx - 1] is TextBox prev)
            {
                MergeInto(prev, tb);
            }
            else
            {
                // A preceding control is removed as a whole. If a segment sits before it, the two
                // segments are merged. Example: ["2", control, "x"] with the caret at the start of
                // "x" becomes "2x" with the caret at 1.
                Root.Children.RemoveAt(idx - 1);
                idx--;

                if (idx > 0 && Root.Children[idx - 1] is TextBox prevAgain) 
                    MergeInto(prevAgain, tb);
                else tb.Focus();
            }

            UpdateEmptyHint();
            MathEditorState.RaiseChanged();
            e.Handled = true;
        }
        // Left/Right: 캐럿이 경계에 있으면 이웃 세그먼트나 이웃 서식으로 이동하고,
        // MathBox의 끝이면 상위 MathBox로 빠져나간다.
        else if (e.Key == Key.Left && atStart)
        {
            // Left and Right are only intercepted at a segment edge; otherwise the TextBox moves
            // the caret itself. When TryExit fails the key is left unhandled.
            if (idx > 0)
            {
                if (Root.Children[idx - 1] is TextBox prev) 
                { 
                    prev.Focus(); 
                    prev.CaretIndex = prev.Text.Length; 
                } 
                else if (Root.Children[idx - 1] is IMathControl ctrl) 
                    ctrl.LastBox.FocusLast();

                e.Handled = true;
            }
            else if (TryExit(toLeft: true)) e.Handled = true;
        }
        else if (e.Key == Key.Right && atEnd)
        {
            if (idx < Root.Children.Count - 1)
            {
                if (Root.Children[idx + 1] is TextBox next) 
                { 
                    next.Focus(); 
                    next.CaretIndex = 0; 
                } 
                else if (Root.Children[idx + 1] is IMathControl ctrl) 
                    ctrl.FirstBox.FocusFirst();

                e.Handled = true;
            }
            else if (TryExit(toLeft: false)) e.Handled = true;
        }
    }

    /// <summary> Source 세그먼트의 텍스트를 Target 세그먼트 뒤에 붙이고 Source를 제거. </summary>
    private void MergeInto(TextBox target, TextBox source)
    {
        // The caret is placed at the join point. Example: target "ab" and source "cd" give "abcd"
        // with the caret at 2.
        var caretBetween = target.Text.Length;
        target.Text += source.Text;
        Root!.Children.Remove(source);
        target.Focus(); 
        target.CaretIndex = caretBetween;
    }

    private bool TryExit(bool toLeft)
    {
        // Walks up from this box to the nearest enclosing IMathControl, then up from that to the
        // MathBox holding it, and moves to the segment beside that control. Returns false for a
        // top-level box or when that neighbour is not a TextBox.
        DependencyObject? p = this;
        while (p is not null && p is not IMathControl)
            p = VisualTreeHelper.GetParent(p);

        if (p is not IMathControl ctrl) return false;
        var host = ctrl as UIElement; 
        var parent = VisualTreeHelper.GetParent(host);

        while (parent is not null && parent is not MathBox)
            parent = VisualTreeHelper.GetParent(parent);

        if (parent is not MathBox outer) return false;
        // The control must be a direct child of the outer box's panel to be found.
        var i = outer.Root!.Children.IndexOf(host);
        if (i < 0) return false;

        if (toLeft && i > 0 && outer.Root.Children[i - 1] is TextBox prev) 
        { 
            prev.Focus(); 
            prev.CaretIndex = prev.Text.Length; 
            return true; 
        }
        if (!toLeft && i < outer.Root.Children.Count - 1 
            && outer.Root.Children[i + 1] is TextBox next) 
        { 
            next.Focus(); 
            next.CaretIndex = 0; 
            return true; 
        }

        return false;
    }

    public void UpdateEmptyHint()
    {
        if (_root is null) return;
        // An empty box gets a visible tinted area of at least 22×24, so it can still be seen and
        // clicked.
        var showHint = !AllowEmpty && IsEmpty;
        Root!.Background = showHint ? EmptyHintBrush : Brushes.Transparent;
        Root.MinWidth = showHint ? 22 : 0;
        Root.MinHeight = showHint ? 24 : 0;
    }

    /// <summary>
    /// Segments are trimmed and normalized, and blank ones are skipped. Controls add their own
    /// expressions, which may throw. With no parts at all this throws MathInputException.
    /// </summary>
    public string ToExpression()
    {
        var parts = new List<string>();
        foreach (UIElement child in Root!.Children)
        {
            if (child is TextBox seg)
            {
                var text = NormalizeSymbols(seg.Text.Trim());
                if (text.Length > 0) parts.Add(text);
            }
            else if (child is IMathControl ctrl)
            {
                parts.Add(ctrl.ToExpression());
            }
        }

        if (parts.Count == 0)
            throw new MathInputException("채워지지 않은 빈 칸이 있습니다.", this);

        var sb = new System.Text.StringBuilder(parts[0]);
        for (var i = 1; i < parts.Count; i++)
        {
            // A '*' is added only where two parts meet. Example: "(1+2)" followed by "3" gives
            // "(1+2)*3", and "2" followed by "pi" gives "2*pi", while "2" followed by "+3" gets no
            // sign.
            if (NeedsMultiplySign(sb[^1], parts[i][0])) sb.Append('*');
            sb.Append(parts[i]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Removing spaces also removes the leading space that InsertFunctionCall adds.
    /// </summary>
    private static string NormalizeSymbols(string text) =>
        text.Replace('−', '-').Replace('×', '*').Replace('÷', '/')
            .Replace("π", "pi").Replace("θ", "theta").Replace(" ", "");

    private static bool NeedsMultiplySign(char left, char right)
    {
        var leftIsOperand = char.IsLetterOrDigit(left) || left == ')' || left == '.';
        // '√' counts as the start of an operand, so a digit before a root gets a '*'.
        var rightIsOperand = char.IsLetterOrDigit(right) || right == '(' || right == '.' || right == '√';
        return leftIsOperand && rightIsOperand;
    }

    /// <summary>
    /// 함수명 뒤에 괄호 한 쌍을 삽입하고 그 사이에 캐럿 배치.
    /// </summary>
    public void InsertFunctionCall(TextBox segment, string funcName)
    {
        var caret = segment.CaretIndex;
        var snippet = " " + funcName + "()";
        segment.Text = segment.Text.Insert(caret, snippet);
        // Places the caret between the parentheses. Example: inserting "sin" at caret 0 gives "
        // sin()" with the caret at 0+3+2=5, just after '('.
        segment.CaretIndex = caret + funcName.Length + 2;
        segment.Focus();
    }

    /// <summary>
    /// 캐럿 앞 문자가 숫자, ')', 'e', 'π', 'θ'일 때만 지수 서식을 삽입하고 true 반환.
    /// </summary>
    public bool TryInsertExponentControl(TextBox segment)
    {
        var caret = segment.CaretIndex;
        // With no character before the caret there is no base for the exponent.
        if (caret <= 0) return false;

        var prev = segment.Text[caret - 1];
        if (!(char.IsDigit(prev)//or 단어의 끝 형식문자(숫자자리, ')', 'e', 'π')
            || prev == ')' || prev == 'e' || prev == 'π' || prev == 'θ'))
            return false;

        // Any text after the caret moves into a new segment behind the exponent control.
        InsertControlAt(segment, new ExponentControl());
        return true;
    }

    // ---------- 드래그 선택 ----------

    private void MathBox_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (!_dragging) return;
        // A release that was missed (button already up) ends the drag here.
        if (e.LeftButton != MouseButtonState.Pressed) { EndDrag(); return; }
        if (_root is null) return;

        var pos = HitTestPosition(e.GetPosition(_root));
        // Movement inside the anchor position is ignored until the pointer first leaves it.
        if (!_dragMoved && pos == _dragAnchor) return;
        _dragMoved = true;

        // The anchor may lie before or after the pointer; SetSelection puts them in order.
        SetSelection(_dragAnchor, pos);
        e.Handled = true;
    }

    private void MathBox_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_dragging) EndDrag();
    }

    private void EndDrag()
    {
        _dragging = false;
        // Releases the SubTree capture taken on mouse down.
        if (IsMouseCaptured) ReleaseMouseCapture();
    }

    /// <summary>
    /// 루트 기준 좌표에 해당하는 (세그먼트 인덱스, 문자 인덱스) 위치를 반환.
    /// </summary>
    private (int seg, int ch) HitTestPosition(Point p)
    {
        // Scans children left to right and skips any child that ends left of the point, except the
        // last one.
        var children = Root!.Children;
        var n = children.Count;
        for (var i = 0; i < n; i++)
        {
            var child = children[i];
            var c = child.TranslatePoint(new Point(0, 0), Root);
            var left = c.X;
            var w = child.RenderSize.Width;
            var right = left + w;

            if (p.X > right && i < n - 1) continue;

            if (child is TextBox seg)
            {
                // Points outside a segment clamp to its edges. Inside, Y is clamped into the box
                // so the index lookup does not miss above or below the text.
                if (p.X <= left) return (i, 0);
                if (p.X >= right) return (i, seg.Text.Length);
                var local = new Point(
                    p.X - left,
                    Math.Clamp(p.Y - c.Y, 0, Math.Max(0, seg.RenderSize.Height - 1)));
                var idx = seg.GetCharacterIndexFromPoint(local, snapToText: true);
                if (idx < 0) return (i, seg.Text.Length);
                if (idx < seg.Text.Length)
                {
                    var charRect = seg.GetRectFromCharacterIndex(idx);
                    // Rounds to the nearer side of the character. Example: a character spanning X
                    // 20 to 30 and a point at 27 (past its middle, 25) give the index after it.
                    if (!charRect.IsEmpty && local.X > charRect.X + charRect.Width / 2)
                        idx++;
                }
                return (i, idx);
            }

            //if Control: edge
            if (p.X < left + w / 2 && i > 0 && children[i - 1] is TextBox prev)
                return (i - 1, prev.Text.Length);
            if (i < n - 1 && children[i + 1] is TextBox next)
                return (i + 1, 0);
        }
        
        var last = (TextBox)children[n - 1];
        return (n - 1, last.Text.Length);
    }

    /// <summary>
    /// 선택된 두 지점의 Draw 범위 (인덱스 시작 지점과 끝 지점 , 텍스트 길이)
    /// 하이라이트를 활성화.
    /// </summary>
    private void SetSelection((int seg, int ch) a, (int seg, int ch) b)
    {
        // Orders the endpoints so a is never after b; a right-to-left drag is handled the same
        // way.
        if (a.seg > b.seg || (a.seg == b.seg && a.ch > b.ch))
            (a, b) = (b, a);

        // Runs before _hasCrossSelection is updated, so segment highlights are reset only when a
        // previous cross selection existed.
        ClearHighlight();
        var children = Root!.Children;

        if (a.seg == b.seg)
        {
            // Within one segment the TextBox's own selection is used and the box gives up
            // SelectionOwner.
            _hasCrossSelection = false;
            if (SelectionOwner == this) SelectionOwner = null;
            ((TextBox)children[a.seg]).Select(a.ch, b.ch - a.ch);
        }
        else
        {
            // Only one box keeps a cross selection; the previous owner's selection is cleared
            // first.
            if (SelectionOwner is not null && SelectionOwner != this) SelectionOwner.ClearSelection();
            _selStart = a;
            _selEnd = b;
            _hasCrossSelection = true;
            SelectionOwner = this;

            for (var i = a.seg; i <= b.seg; i++)
            {
                if (children[i] is TextBox seg)
                {
                    var start = i == a.seg ? a.ch : 0;
                    var end = i == b.seg ? b.ch : seg.Text.Length;
                    seg.Select(start, end - start);
                }
                else
                {
                    // Controls in the range are not selectable text, so they are highlighted with
                    // an adorner instead.
                    AddSelectionAdorner(children[i]);
                }
            }
        }
    }

    /// <summary>
    /// 모든 세그먼트를 선택할 때 호출.
    /// </summary>
    public void SelectAllSegments()
    {
        var children = Root!.Children;
        var last = children.Count - 1;
        // The last child is read as a TextBox to find the end of the text.
        var lastText = (TextBox)children[last];
        SetSelection((0, 0), (last, lastText.Text.Length));
    }

    /// <summary> 모든 선택 구간 초기화. </summary>
    public void ClearSelection()
    {
        ClearHighlight();
        _hasCrossSelection = false;
        if (SelectionOwner == this) SelectionOwner = null;
    }

    private void ClearHighlight()
    {
        foreach (var (layer, adorner) in _selectionAdorners)
            layer.Remove(adorner);
        _selectionAdorners.Clear();

        // Segment highlights are reset only for a cross selection, so an ordinary selection inside
        // one segment is left alone.
        if (_root is null || !_hasCrossSelection) return;
        foreach (var seg in _root.Children.OfType<TextBox>())
            if (seg.SelectionLength > 0) seg.SelectionLength = 0;
    }

    /// <summary>
    /// 여러 세그먼트에 걸친 선택 구간을 삭제하고, 남은 앞뒤 텍스트를
    /// 첫 번째 세그먼트에 합쳐 그 세그먼트를 반환. 선택 구간이 없으면 null.
    /// </summary>
    public TextBox? DeleteCrossSelection()
    {
        if (!_hasCrossSelection) return null;
        var (sSeg, sCh) = _selStart;
        var (eSeg, eCh) = _selEnd;
        var children = Root!.Children;

        var first = (TextBox)children[sSeg];
        var last = (TextBox)children[eSeg];
        // Example: ["ab", control, "cd"] with the selection from (0,1) to (2,1) leaves "a" + "d" =
        // "ad".
        var merged = first.Text[..sCh] + last.Text[eCh..];

        // Clearing first removes adorners and highlights while the selected children are still in
        // the panel.
        ClearSelection();

        // Removes from the end backward so the remaining indices stay valid.
        for (var i = eSeg; i > sSeg; i--)
            children.RemoveAt(i);

        first.Text = merged;
        first.Focus();
        first.CaretIndex = sCh;

        UpdateEmptyHint();
        MathEditorState.RaiseChanged();

        return first;
    }

    /// <summary>
    /// 선택된 서식 위에 오버레이로 파란색 반투명 블럭을 그려 강조.
    /// </summary>
    private void AddSelectionAdorner(UIElement element)
    {
        // When no AdornerLayer exists above the element, nothing is drawn and nothing is stored.
        var layer = AdornerLayer.GetAdornerLayer(element);
        if (layer is null) return;
        var adorner = new SelectionAdorner(element);
        layer.Add(adorner);
        _selectionAdorners.Add((layer, adorner));
    }

    private sealed class SelectionAdorner : Adorner
    {
        /// <summary>
        /// A single frozen brush is shared by every adorner.
        /// </summary>
        static Brush CreateFill() { var b = new SolidColorBrush(Color.FromArgb(85, 51, 153, 255)); b.Freeze(); return b; }
        private static readonly Brush Fill = CreateFill();
        /// <summary>
        /// Hit testing is turned off so clicks pass through to the control under the highlight.
        /// </summary>
        public SelectionAdorner(UIElement adornedElement) : base(adornedElement) => IsHitTestVisible = false;
        protected override void OnRender(DrawingContext drawingContext) =>
            drawingContext.DrawRectangle(Fill, null, new Rect(AdornedElement.RenderSize));
    }
}
