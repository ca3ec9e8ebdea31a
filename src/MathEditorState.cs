using System;
using System.Windows.Controls;

namespace MathCalc;

/// <summary>
/// 편집기 전역 상태를 모아둔 정적 클래스.
/// 현재 포커스된 segment, 변경 알림 이벤트 등을 한 곳에서 관리한다.
/// </summary>
public static class MathEditorState
{
    public static event Action? Changed;
    
    /// <summary>
    /// OperatorPanel inserts operators into the segment held here; with null nothing is inserted.
    /// </summary>
    public static TextBox? FocusedSegment { get; set; }

    public static void RaiseChanged()
    {
        Changed?.Invoke();
    }
}
