using System.Windows;
using System.Windows.Controls;

namespace MathCalc;

/// <summary>
/// 모든 수식 컨트롤이 구현해야 하는 얇은 인터페이스.
/// 부모는 이것만 알고도 레이아웃과 수식 변환을 처리할 수 있다.
/// </summary>
public interface IMathControl
{
    /// <summary>완성된 문자열 수식으로 변환합니다 (수학식으로 전환).</summary>
    string ToExpression();

    /// <summary>
    /// Boxes at the expression's start and end; both may be the same box.
    /// </summary>
    MathBox FirstBox { get; }

    MathBox LastBox { get; }
}
