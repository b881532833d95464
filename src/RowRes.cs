namespace DifferentStrokes;

/// <summary>
/// A drum slot's judged result, stored as int in DrumHud.State.Res.
/// </summary>
public enum RowRes
{
    Miss = -1,
    Empty = 0,
    Good = 1,
    Perfect = 2,
}
