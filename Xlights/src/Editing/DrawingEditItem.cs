/*
 * Undo record for one edit on a DrawingCanvas: it keeps the edited graphic, the kind of edit and
 * the values before and after, and Undo and Redo each pass one of those values to DoEdit.
 * Positions are rescaled by the ratio from GetSizeDiff when the canvas's background image has
 * changed size since the record was made. Adds and removes ignore the values and flip
 * EditOperation on every call instead, so repeated undo and redo alternate between removing and
 * re-adding.
 */
using System;
using System.Windows;
using DrawToolsLib;
using Xlights.Interfaces;

namespace Xlights.Editing
{
    internal class DrawingEditItem : IComposite
    {
        public DrawingEditItem(DrawingCanvas canvas, EditOperation editOperation, GraphicsBase graphics, Object beforeEdit)
		{
			Canvas = canvas;
			EditOperation = editOperation;
			Item = graphics;
			BeforeEdit = beforeEdit;

			// Remembers the background image's last displayed size when the record is made, as the
			// base for later rescaling; with no image first in the list it stays Size.Empty and no
			// scaling is applied.
			if (canvas.GraphicsList.Count > 0 && canvas.GraphicsList[0] is GraphicsImage)
			    _storedSize = (canvas.GraphicsList[0] as GraphicsImage).LastDisplayedSize;
		}

	    private Size _storedSize = Size.Empty; 

		public object Item
		{
			get;
			set;
		}

	    public EditOperation EditOperation
	    {
		    get;
		    set;
	    }

	    public object BeforeEdit
        {
            get;
            set;
        }

	    /// <summary>
	    /// Not set by the constructor; Redo applies whatever has been assigned, and a null value
	    /// makes the value-based cases do nothing.
	    /// </summary>
	    public object AfterEdit
	    {
		    get;
		    set;
	    }

        public DrawingCanvas Canvas
        {
            get;
            set;
        }

        #region IComposite Members

        public void Undo()
		{
			DoEdit(BeforeEdit);
		}

		public void Redo()
		{
			DoEdit(AfterEdit);
		}

		#endregion

		private void DoEdit(Object value)
		{
			switch (EditOperation)
			{
				// Undoing an add removes the graphic and relabels the record as a remove, so the
				// next call, Redo, adds it back.
				case EditOperation.GraphicsAdd:
					EditOperation = EditOperation.GraphicsRemove;
					Canvas.GraphicsList.Remove(Item as GraphicsBase);
					Canvas.RefreshClip();
					break;
				case EditOperation.GraphicsRemove:
					EditOperation = EditOperation.GraphicsAdd;
					// The selection is cleared before the graphic is re-added.
					Canvas.UnselectAll();
					Canvas.GraphicsList.Add(Item as GraphicsBase);
					Canvas.RefreshClip();
					break;
				case EditOperation.GraphicsColor:
					if (value != null)
					{
						((GraphicsBase)Item).ObjectColor = (System.Windows.Media.Color)value;
						((GraphicsBase)Item).RefreshDrawing();
					}
					break;
				case EditOperation.GraphicsUseMultiColor:
					if (value != null)
					{
						((GraphicsBase)Item).UseMultiColor = (bool)value;
						((GraphicsBase)Item).RefreshDrawing();
					}
					break;
				case EditOperation.GraphicsLineWidth:
					if (value != null)
					{
						((GraphicsBase)Item).LineWidth = (double)value;
						((GraphicsBase)Item).RefreshDrawing();
					}
					break;
				case EditOperation.GraphicsBounds:
					if (value != null)
					{
					    // Each coordinate is multiplied by the ratio: a stored size of 200x100 and
					    // a current image of 400x100 give 2 by 1, so a Left of 10 becomes 20 and
					    // Top stays the same.
					    Size diff = GetSizeDiff();
						Rect rect = (Rect)value;
						((GraphicsRectangleBase)Item).Left = rect.Left*diff.Width;
						((GraphicsRectangleBase)Item).Top = rect.Top* diff.Height;
						((GraphicsRectangleBase)Item).Right = rect.Right*diff.Width;
						((GraphicsRectangleBase)Item).Bottom = rect.Bottom * diff.Height;
						((GraphicsRectangleBase)Item).RefreshDrawing();
					}
					break;
				case EditOperation.GraphicsStartPoint:
					if (value != null)
					{
						Size diff = GetSizeDiff();
						Point p = (Point)value;
						((GraphicsLine)Item).Start = new Point(p.X*diff.Width, p.Y* diff.Height);
						((GraphicsLine)Item).RefreshDrawing();
					}
					break;
				case EditOperation.GraphicsEndPoint:
					if (value != null)
					{
						Size diff = GetSizeDiff();
						Point p = (Point)value;
						((GraphicsLine)Item).End = new Point(p.X*diff.Width, p.Y*diff.Height);
						((GraphicsLine)Item).RefreshDrawing();
					}
					break;
				case EditOperation.GraphicsPoints:
					if (value != null)
					{
						// Scaled on a copy, so the stored points stay as they were for the next undo or redo.
						Point[] points = (Point[])((Point[])value).Clone();
						Size diff = GetSizeDiff();
						for (int i = 0; i < points.Length; i++)
						{
							points[i].X *= diff.Width;
							points[i].Y *= diff.Height;
						}
						((GraphicsPolyLine)Item).Fill(points, ((GraphicsPolyLine)Item).LineWidth,
							 ((GraphicsPolyLine)Item).ObjectColor, ((GraphicsPolyLine)Item).ActualScale);
						((GraphicsPolyLine)Item).RefreshDrawing();
					}
					break;
				case EditOperation.GraphicsImage:
					if (value != null)
					{
						Canvas.SetBackgroundImage((System.Windows.Media.ImageSource)value);
					}
					break;
			}
		}

        private Size GetSizeDiff()
        {
            if (_storedSize != Size.Empty && Canvas.GraphicsList.Count > 0 && Canvas.GraphicsList[0] is GraphicsImage)
            {
                Size sz = (Canvas.GraphicsList[0] as GraphicsImage).GetImageSize();
                // Current image size over stored size, per axis.
                return new Size(sz.Width/_storedSize.Width, sz.Height/_storedSize.Height);
            }

            // A ratio of 1 on both axes leaves the stored coordinates as they are.
            return new Size(1.0, 1.0);
        }
    }
}
