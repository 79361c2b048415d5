namespace Xlights.Interfaces
{
    /// <summary>
    /// One recorded edit that can be taken back and done again.
    /// </summary>
    interface IComposite
    {
        void Undo();
        void Redo();
    }

    /// <summary>
    /// The drawing edits DrawingEditItem knows how to undo and redo.
    /// </summary>
    enum EditOperation
    {
        GraphicsAdd,
        GraphicsRemove,
        GraphicsColor,
        GraphicsUseMultiColor,
        GraphicsLineWidth,
        GraphicsBounds,
        GraphicsStartPoint,
        GraphicsEndPoint,
        GraphicsPoints,
        GraphicsImage
    }
}
