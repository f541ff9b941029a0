namespace DalnoDex.Desktop.Views;

/// <summary>
/// 이미지 편집기의 되돌리기/다시 실행. <see cref="Push"/>는 편집 직전 상태를 쌓고 다시 실행 쪽을 비운다.
/// 깊이 제한은 호출자가 보이지 않아 두지 않았다 — 가장 단순한 규칙.
/// </summary>
public sealed class ImageEditorUndoStack
{
    private readonly Stack<ImageEditorSnapshot> _undo = new();
    private readonly Stack<ImageEditorSnapshot> _redo = new();

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    public void Push(ImageEditorSnapshot snapshot)
    {
        _undo.Push(snapshot);
        // A new edit after an undo discards the redo branch.
        _redo.Clear();
    }

    /// <summary>이전 상태를 돌려주고 <paramref name="current"/>를 다시 실행 쪽에 둔다. 없으면 null.</summary>
    public ImageEditorSnapshot? PopUndo(ImageEditorSnapshot current) => Move(_undo, _redo, current);

    /// <summary><see cref="PopUndo"/>의 거울: 되돌린 상태를 다시 내고 <paramref name="current"/>를 되돌리기 쪽에 둔다.</summary>
    public ImageEditorSnapshot? PopRedo(ImageEditorSnapshot current) => Move(_redo, _undo, current);

    private static ImageEditorSnapshot? Move(Stack<ImageEditorSnapshot> from, Stack<ImageEditorSnapshot> to, ImageEditorSnapshot current)
    {
        // When the source stack is empty, current is dropped and neither stack changes.
        if (!from.TryPop(out var snapshot)) return null;
        to.Push(current);
        return snapshot;
    }
}
