/*
 * Provides an interactive 2D drawing surface made of three nested Eto panels, each painting its
 * own bitmap: a background image, the rendered scene of a CanvasModel's drawables, and a cropped
 * preview layer for sweep rectangles, shapes being drawn and snap markers. PerformMouseDown,
 * PerformMouseMove and PerformMouseUp handle input. In Navigate mode they pick drawables by
 * reading ids stored as ARGB colors in an offscreen selection mask. In drawing modes they grow a
 * preview drawable click by click until it is committed to the model. DrawModel repaints the scene
 * and, when asked, the mask, and state changes are announced through DrawableChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using Rhino;
using Rhino.Geometry;
using Rhino.UI;
using Point = Eto.Drawing.Point;

namespace FenreRio.UX
{
    /// <summary>
    /// Represents a user control that draws shapes, mostly used to define patterns and markers.
    /// </summary>
    public class Canvas : Drawable
    {
        /// <summary>
        /// Byte buffer of Width*Height*4 bytes that GetBlankBitmap wraps to produce empty bitmaps;
        /// it is rebuilt in ResizeBitmaps, so its size follows the control's current size.
        /// </summary>
        private byte[] m_transparentBitmapData;
        /// <summary>
        /// Snap search radius and snap marker size in unscaled pixels; every use passes it through
        /// Utility.ScalePixels first.
        /// </summary>
        const int SnapRadius = 10;
        const int SnapPointRectSize = 10;
        /// <summary>
        /// Outermost panel; it paints m_backgroundBmp and hosts m_scenePanel, which in turn hosts
        /// m_previewDrawablePanel, so the three bitmaps stack in that order.
        /// </summary>
        private Drawable m_bgPanel;
        private Drawable m_scenePanel;
        private Drawable m_previewDrawablePanel;
        private Bitmap m_backgroundBmp;
        private Bitmap m_sceneBmp;
        /// <summary>
        /// Bitmap for transient drawing: the in-progress drawable, the sweep rectangle and the snap
        /// marker. Only the region given by m_previewOffsetPoint and m_previewRectSize is painted.
        /// </summary>
        private Bitmap m_currentPreviewBmp;
        /// <summary>
        /// Offscreen mask in which each drawable is filled with the color whose ToArgb value equals
        /// its id; PerformMouseDown and PerformSweepSelection read ids back from its pixels.
        /// </summary>
        private Bitmap m_selectionMask;

        /// <summary>
        /// Top-left corner and size of the preview region; the preview panel paints the same
        /// rectangle from the bitmap to the same place on screen.
        /// </summary>
        private PointF m_previewOffsetPoint;
        private SizeF m_previewRectSize;
        /// <summary>
        /// Drawable being built in a drawing mode; null when no shape is in progress. Many
        /// decisions (Ctrl+Z, spacebar, preview redraws) test this field for null.
        /// </summary>
        private CanvasDrawable m_previewDrawable;
        /// <summary>
        /// Nearest background pixel found by the snap search; PointF.Empty means no snap target,
        /// and both mouse handlers reset it to that value at their end.
        /// </summary>
        private PointF m_snapPoint;
        
        // sweep selection
        private bool m_isDrag;
        /// <summary>
        /// Screen points where a primary-button drag in Navigate mode began and ended;
        /// PerformSweepSelection reads both to build its rectangle.
        /// </summary>
        private PointF m_startDragPnt;
        private PointF m_endDragPnt;

        /// <summary>
        /// Starting position of the mouse during drag event
        /// </summary>
        private PointF m_startMousePos;

        /// <summary>
        /// Current postion of the mouse during drag event
        /// </summary>
        private PointF m_currentMousePos;

        /// <summary>
        /// Id of the drawable that was picked in OnMouseDown. Used to move the selection.
        /// </summary>
        /// <remarks>-1 if the selection did not target any drawable</remarks>
        private int m_pickedDrawableId = -1;

        /// <summary>
        /// Internal, temporary id of the drawable that is be used to visualize rotations
        /// </summary>
        private int m_currentRotationPivotId = -1;

        /// <summary>
        /// Null until OnShown or SetModel assigns it; SelectedDrawables, SelectedEditableDrawables
        /// and DrawModel return early when it is null.
        /// </summary>
        public CanvasModel Model;

        private Mode m_drawMode;

        /// <summary>
        /// Gets or sets the draw mode. Every time the draw mode changes it raises <see cref="DrawModeChanged"/>
        /// </summary>
        /// <value>The type of the drawable.</value>
        public Mode DrawMode
        {
            get { return m_drawMode; }
            set
            {
                m_drawMode = value;
                // The event is raised on every assignment, even when the value does not change, so
                // StopDrawing and StartDrawing each raise it.
                this.DrawModeChanged?.Invoke(this, null);
            }
        }

        /// <summary>
        /// Contains the lastest drawing command, useful to restart a drawing command after the user
        /// hit the Enter key. Null if the user did not draw anything yet.
        /// </summary>
        public Mode? LastDrawingCmd { get; set; } = null;
        
        /// <summary>
        /// Gets the currently selected drawables
        /// </summary>
        public List<CanvasDrawable> SelectedDrawables
        {
            get
            {
                // Builds a fresh list on each access, so callers may modify the result without
                // affecting the model's selection.
                List<CanvasDrawable> selection = new List<CanvasDrawable>();
                if (Model == null)
                    return selection;
                
                foreach (var drawableId in Model.SelectedDrawableIds)
                {
                    CanvasDrawable drawable = Model.GetDrawable(drawableId);

                    // A selected id with no drawable in the model is not added; DrawableChanged is
                    // raised with the Error state and a null drawable instead.
                    if (drawable != null)
                        selection.Add(drawable);
                    else
                        DrawableChanged?.Invoke(this, new CanvasDrawable.DrawableEventArgs(drawable, CanvasDrawable.DrawableEventArgs.StateType.Error));
                }

                return selection;
            }
        }

        public List<EditableDrawable> SelectedEditableDrawables
        {
            get
            {
                // Same walk as SelectedDrawables, but ids whose drawable is not an
                // EditableDrawable are skipped with no event raised.
                List<EditableDrawable> selection = new List<EditableDrawable>();
                if (Model == null)
                    return selection;

                foreach (var drawableId in Model.SelectedDrawableIds)
                {
                    EditableDrawable drawable = Model.GetDrawable(drawableId) as EditableDrawable;

                    if (drawable != null)
                        selection.Add(drawable);
                }

                return selection;
            }
        }

        /// <summary>
        /// Gets or sets the color that represents the outline of a selected drawable
        /// </summary>
        /// <value>The color of the selection.</value>
        public Color SelectionColor { get; set; } = Colors.Yellow;

        private bool m_snapOn = false;

        /// <summary>
        /// Gets or sets a value indicating if drawables must snap pixels on the background image.
        /// </summary>
        /// <remarks>The snap radius default is 10 pixel</remarks>
        /// <value><c>true</c> if snap to background; otherwise, <c>false</c>.</value>
        public bool SnapEnabled
        {
            get { return m_snapOn; }
            set
            {
                // Only the backing flag changes; the snap search itself runs lazily in the mouse
                // handlers, which read m_snapOn directly.
                if (value != m_snapOn)
                {
                    m_snapOn = value;
                }
            }
        }

        /// <summary>
        /// Raised every time the draw mode changes.
        /// </summary>
        public delegate void DrawModeChangedHandler(object sender, EventArgs e);
        public event DrawModeChangedHandler DrawModeChanged;

        /// <summary>
        /// This event is raised when the state of drawables changes i.e. creation, 
        /// move, deletion, selection, deselection
        /// </summary>
        public delegate void DrawableChangedHandler(object sender, CanvasDrawable.DrawableEventArgs e);
        public event DrawableChangedHandler DrawableChanged;

        /// <summary>
        /// The ID and CanFocus settings let OnMouseDown call Focus so the canvas receives keyboard
        /// input after a click.
        /// </summary>
        public Canvas()
        {
            this.ID = "m_canvas";
            this.CanFocus = true;

            m_previewDrawablePanel = new Drawable();

            // Draws only the preview region, using the same rectangle as source and destination so
            // the cropped bitmap lines up with the scene beneath it.
            m_previewDrawablePanel.Paint += (s, e) =>
            {
                if (m_currentPreviewBmp != null)
                {
                    var previewRect = new RectangleF(m_previewOffsetPoint, m_previewRectSize);
                    e.Graphics.DrawImage(m_currentPreviewBmp, previewRect, previewRect);
                }
            };
            
            // The scene panel sits inside the background panel and contains the preview panel;
            // each child is laid out over its parent through a single-row TableLayout.
            m_scenePanel = new Drawable
            {
                Content = new TableLayout { Rows = { m_previewDrawablePanel } }
            };

            m_scenePanel.Paint += (s, e) =>
            {
                if (m_sceneBmp != null)
                {
                    // Scales the whole scene bitmap into the clip rectangle passed to this paint
                    // handler.
                    e.Graphics.DrawImage(m_sceneBmp, e.ClipRectangle);
                }
            };

            // The background color comes from the host application's viewport setting, so an empty
            // canvas looks like a viewport.
            this.m_bgPanel = new Drawable()
            {
                BackgroundColor = Rhino.ApplicationSettings.AppearanceSettings.ViewportBackgroundColor.ToEto(),
                Content = new TableLayout { Rows = { m_scenePanel } }
            };

            m_bgPanel.Paint += (s, e) =>
            {
                if (m_backgroundBmp != null)
                {
                    e.Graphics.DrawImage(m_backgroundBmp, e.ClipRectangle);
                }
                
            };

            // The control's own background uses the same viewport color as the outer panel.
            Content = new TableLayout { Rows = { m_bgPanel } };
            BackgroundColor = Rhino.ApplicationSettings.AppearanceSettings.ViewportBackgroundColor.ToEto();
        }

        /// <summary>
        /// Clears the model's selection and repaints the scene without refreshing the selection
        /// mask.
        /// </summary>
        public void UnselectAll()
        {
            Model.DeselectAll();
            DrawModel();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnLoadComplete(e);

            // A default model sized to the control is created only if none was supplied through
            // SetModel before the control was shown.
            if (Model == null)
                Model = new CanvasModel(this.Width, this.Height);
        }

        /// <summary>
        /// Called from OnSizeChanged; it replaces all four bitmaps with new ones at the current
        /// size and rebuilds the buffer GetBlankBitmap relies on, so earlier bitmap content is not
        /// carried over.
        /// </summary>
        private void ResizeBitmaps()
        {
            m_transparentBitmapData = new byte[this.Width * this.Height * 4];

            for (int x = 0; x < this.Width; x++)
            {
                for (int y = 0; y < this.Height; y++)
                {
                    // Pixels are laid out row by row, 4 bytes each: with Width 100, pixel (3, 2)
                    // starts at (3 + 2*100)*4 = 812.
                    int index = (x + y * this.Width) * 4;

                    m_transparentBitmapData[index] = 0; // Blue
                    m_transparentBitmapData[index + 1] = 0; // Green
                    m_transparentBitmapData[index + 2] = 0; // Red
                    m_transparentBitmapData[index + 3] = 0; // Alpha (0 is fully transparent)
                }
            }

            m_backgroundBmp = new Bitmap(this.Width, this.Height, PixelFormat.Format32bppRgba);
            m_currentPreviewBmp = new Bitmap(this.Width, this.Height, PixelFormat.Format32bppRgba);
            m_sceneBmp = new Bitmap(this.Width, this.Height, PixelFormat.Format32bppRgba);
            m_selectionMask = new Bitmap(this.Width, this.Height, PixelFormat.Format32bppRgba);
        }
        
        public void SetBackground(Image image)
        {
            // Before the control is loaded its size is not final, so nothing is drawn.
            if (!Loaded)
                return;

            if (m_backgroundBmp == null)
                m_backgroundBmp = new Bitmap(this.Width, Height, PixelFormat.Format32bppRgba);

            // The whole bitmap is first filled with the canvas background color, and
            // GetNearestModelPixel later compares against that same color when searching for snap
            // targets.
            Utility.ConcurrentClearBitmap(m_backgroundBmp, BackgroundColor);
            
            if (image != null)
            {
                using (var gfx = new Graphics(m_backgroundBmp))
                {
                    // just a simple centering in the canvas
                    int x = Width < Height ? 0 :
                        Math.Abs(Width - Height) / 2;
                    int y = Width < Height ?
                        Math.Abs(Width - Height) / 2 : 0;
                    // The image is drawn at its own size, not scaled, and clipped to that
                    // rectangle.
                    var rect = new Rectangle(x, y, image.Width, image.Height);

                    gfx.SetClip(rect);
                    gfx.DrawImage(image, rect);
                }
            }

            m_bgPanel.Invalidate();
        }
        
        /// <summary>
        /// Switches the canvas to another model; the preview is wiped so no partial shape from the
        /// previous model remains visible.
        /// </summary>
        public void SetModel(CanvasModel model)
        {
            if (Model != null)
            {
                // unselect all drawables selected in the current model, so they get re-drawn
                Model.SelectedDrawableIds.Clear(); // Enlever les dessins selectionés 
            }

            // Reset the preview image
            m_currentPreviewBmp = GetBlankBitmap(m_currentPreviewBmp); // Efface l'image de preview
            m_previewOffsetPoint = new PointF(0, 0);
            m_previewRectSize = new Size(0, 0);

            Model = model;
            // The incoming model also starts with nothing selected.
            Model.DeselectAll();
            // Hands the new model's drawable ids to CanvasDrawable.ChangeContext.
            CanvasDrawable.ChangeContext(Model.Drawables.Keys);
        }

        /// <summary>
        /// Determines whether SPACEBAR key events are accepted: only canvas in navigate mode or currently editing drawables
        /// registers keystrokes.
        /// </summary>
        /// <returns><c>true</c>, if spacebar key events are accepted, <c>false</c> otherwise.</returns>
        public bool AcceptSpaceBar()
        {
            // True in Navigate mode or while a shape is being drawn.
            return DrawMode == Mode.Navigate || m_previewDrawable != null;
        }

        public bool AcceptCntrlZ()
        {
            // Ctrl+Z is only handled while a preview drawable exists.
            return m_previewDrawable != null;
        }

        /// <summary>
        /// Thin wrapper so the same logic can be driven with explicit coordinates through
        /// PerformMouseMove.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            this.PerformMouseMove(e.Location.X, e.Location.Y, e.Buttons, e.Modifiers);
        }
        
        public void PerformMouseMove(float x, float y, MouseButtons buttons, Keys modifiers)
        {
            // Repeated calls at an unchanged position return at once, so a drag does not apply a
            // zero move or redraw twice.
            if (m_currentMousePos.X == x && m_currentMousePos.Y == y)
                // mouse move is called twice for some reason? this avoids repeating a previous command
                return;

            // The previous position is kept so a drag can move drawables by the delta between two
            // successive events.
            PointF previousMousePos = m_currentMousePos;
            m_currentMousePos = new PointF(x, y);

            // A primary-button move in Navigate mode either drags the picked selection or, if
            // nothing was picked on mouse down, grows a sweep rectangle.
            if (buttons == MouseButtons.Primary && m_drawMode == Mode.Navigate)
            {
                // The first drag event records where the sweep began; later events keep that point
                // and only extend m_isDrag.
                if (!m_isDrag)
                    m_startDragPnt = m_currentMousePos;
                
                m_isDrag = true;

                if (Model.SelectedDrawableIds.Count != 0 && m_pickedDrawableId != -1)
                {
                    var drawable = Model.GetDrawable(m_pickedDrawableId);
                    // The drag delta in screen pixels, e.g. from (100, 50) to (104, 47) gives dx =
                    // 4, dy = -3.
                    float dx = m_currentMousePos.X - previousMousePos.X;
                    float dy = m_currentMousePos.Y - previousMousePos.Y;
                    // Despite its name, this local holds the model's canvas-to-world transform,
                    // used both to map the delta into world units and to rebuild grip owner
                    // geometry.
                    Transform world2Canvas = Model.GetCanvas2World();
                    var vector = new Vector3d(dx, dy, 0);
                    
                    // Dragging a grip reshapes its owner: the owner's point at the grip's index is
                    // moved to the mouse position, or to the snap pixel when snapping finds one.
                    if (drawable is GripDrawable)
                    {
                        GripDrawable grip = drawable as GripDrawable;
                        Point3d pnt = new Point3d(grip.Origin.X, grip.Origin.Y, 0);
                        m_snapPoint = m_snapOn ? GetNearestModelPixel(x, y, Utility.ScalePixels(SnapRadius)) : PointF.Empty;

                        if (m_snapPoint != PointF.Empty)
                        {
                            pnt = new Point3d(m_snapPoint.X, m_snapPoint.Y, 0);
                        }
                        else { 
                            pnt = new Point3d(m_currentMousePos.X, m_currentMousePos.Y, 0);
                        }

                        // Point coordinates are rounded to integers, so grip edits land on whole
                        // pixels.
                        grip.Owner.UpdatePoints(grip.OwnerPointIndex, new Point((int)pnt.X.ToInt(), (int)pnt.Y.ToInt()));

                        // this call will update the updated/closest grip automatically
                        grip.Owner.ComputeWorldGeometry(world2Canvas);
                    }
                    else
                    {
                        // Any other picked drawable moves the whole selection: the pixel delta is
                        // converted to world space and applied to each cached world geometry.
                        vector.Transform(world2Canvas);
                        foreach (var drawableId in Model.SelectedDrawableIds)
                        {
                            CanvasDrawable drawablePivot = Model.GetDrawable(drawableId);

                            if (drawablePivot.Selected || drawablePivot is PivotDrawable)
                            {
                                // World geometry is computed on demand so the translation always
                                // has a shape to move.
                                if (Model.Drawables[drawablePivot.Id].WorldGeometry == null)
                                    Model.Drawables[drawablePivot.Id].ComputeWorldGeometry(world2Canvas);

                                Model.Drawables[drawablePivot.Id].WorldGeometry.Translate(vector);
                            }

                            // Modified is raised for every selected id, including ones whose
                            // drawable did not pass the check above.
                            DrawableChanged?.Invoke(this, new CanvasDrawable.DrawableEventArgs(drawablePivot, CanvasDrawable.DrawableEventArgs.StateType.Modified));
                        }
                    }

                    // The scene is redrawn without the mask; the mask is refreshed on mouse up,
                    // when DrawModel(true) runs.
                    DrawModel();
                }
                else 
                {
                    // sweep selection
                    DrawSelectionRectangle();
                }
            }
            else
            {
                // OnMouseMove was not initiated by a left drag

                if (m_drawMode != Mode.Navigate)
                {
                    // update snap value
                    m_snapPoint = m_snapOn ? GetNearestModelPixel(x, y, Utility.ScalePixels(SnapRadius)) : PointF.Empty;
                }

                // The preview is redrawn while a shape is in progress, or when snapping found a
                // target, so the marker follows the pointer.
                if (m_previewDrawable != null || (m_snapOn && m_snapPoint != PointF.Empty))
                {
                    DrawPreview();
                }
            }

            // Cleared after every move so a stale snap target is never reused by the next event.
            m_snapPoint = PointF.Empty; // enlever mode snap
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            this.PerformMouseDown(e.Location.X, e.Location.Y, e.Buttons, e.Modifiers);
            // Focus is taken after handling so keyboard shortcuts reach the canvas.
            this.Focus();
        }

        /// <summary>
        /// Only Navigate mode does anything here: it finds the drawable under the pointer through
        /// the selection mask and updates the selection before any drag begins.
        /// </summary>
        private void PerformMouseDown(float x, float y, MouseButtons buttons, Keys modifiers)
        {
            m_currentMousePos = new PointF(x, y);
            // Reset on every press; PerformMouseMove and PerformMouseUp treat -1 as "nothing
            // picked".
            m_pickedDrawableId = -1;

            if (m_drawMode == Mode.Navigate)
            {
                // Get the pixel neighbours within 2 pixels of the mouse pointer
                int xmin = (int)Math.Max(0, x - 2);
                int ymin = (int)Math.Max(0, y - 2);
                int xmax = (int)Math.Min(x + 2, Width - 1);
                int ymax = (int)Math.Min(y + 2, Height - 1);

                // a color (that represents a drawable)
                int? pickedColor = null;

                CanvasDrawable pickedDrawable = null;
                
                // Scans column by column and stops at the first pixel that differs from the mask
                // background and maps to an existing drawable, so the top-left-most hit in the
                // window wins.
                for (int i = xmin; i <= xmax; i++)
                {
                    for (int j = ymin; j <= ymax; j++)
                    {
                        Color pixelColor = m_selectionMask.GetPixel(i, j);
                        // The mask color is the drawable id itself, read back through ToArgb.
                        int id = pixelColor.ToArgb();
                        if (pixelColor == Model.SelectionMaskBackColor)
                            continue;
                        pickedDrawable = Model.GetDrawable(id);
                        if (pickedDrawable == null)
                            continue;
                        pickedColor = id;
                        break;
                    }

                    if (pickedColor.HasValue)
                        break;
                }

                if (pickedColor.HasValue)
                {
                    bool ctrl_down = modifiers.HasFlag(Keys.Control);
                    m_pickedDrawableId = pickedColor.Value;

                    // With an empty selection the picked drawable simply becomes selected.
                    if (Model.SelectedDrawableIds.Count == 0)
                    {
                        pickedDrawable.Selected = true;
                        DrawableChanged?.Invoke(this, new CanvasDrawable.DrawableEventArgs(pickedDrawable, CanvasDrawable.DrawableEventArgs.StateType.Selected));
                    }
                    else
                    {
                        // Clicking outside the current selection without Ctrl replaces the
                        // selection; clicking inside it keeps the rest selected so the group can
                        // be dragged together.
                        if (!Model.SelectedDrawableIds.Contains(pickedColor.Value) && !ctrl_down)
                        {
                            Model.DeselectAll();
                            DrawableChanged?.Invoke(this, new CanvasDrawable.DrawableEventArgs(null, CanvasDrawable.DrawableEventArgs.StateType.DeselectAll));
                        }

                        // Ctrl toggles the picked drawable; without Ctrl it is always selected.
                        pickedDrawable.Selected = ctrl_down ? !pickedDrawable.Selected : true;

                        var selectionState = pickedDrawable.Selected
                            ? CanvasDrawable.DrawableEventArgs.StateType.Selected
                            : CanvasDrawable.DrawableEventArgs.StateType.Deselected;

                        DrawableChanged?.Invoke(this, new CanvasDrawable.DrawableEventArgs(pickedDrawable, selectionState));
                    }

                    // Any existing rotation pivot is removed on a hit; PerformMouseUp may create a
                    // new one.
                    if (m_currentRotationPivotId != -1) 
                    {
                        Model.DeleteDrawable(m_currentRotationPivotId);
                    }
                }
                else
                {
                    // Clicking empty space drops the pivot and forgets its id so the mouse wheel
                    // no longer rotates.
                    m_pickedDrawableId = -1;
                    if (m_currentRotationPivotId != -1) 
                    {
                        Model.DeleteDrawable(m_currentRotationPivotId);
                    }
                    m_currentRotationPivotId = -1;
                }

                DrawModel();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // The drag end is captured before PerformMouseUp so a sweep selection sees the release
            // point.
            if (m_isDrag)
            {
                m_endDragPnt = new PointF(
                    e.Location.X, 
                    e.Location.Y);
            }

            PerformMouseUp(e.Location.X, e.Location.Y, e.Buttons, e.Modifiers);
        }

        /// <summary>
        /// Completes the interaction started on mouse down: in Navigate mode it finishes sweeps,
        /// clicks and pivot placement; in drawing modes it adds a point, commits or starts the
        /// current shape.
        /// </summary>
        public void PerformMouseUp(float x, float y, MouseButtons buttons, Keys modifiers)
        {
            if (m_drawMode == Mode.Navigate)
            {
                CanvasDrawable pickedDrawable = 
                    m_pickedDrawableId == -1 ? null : Model.GetDrawable(m_pickedDrawableId);
                // A right-button release over an editable drawable creates a rotation pivot at the
                // pointer, and the method then returns without touching the selection.
                if (buttons == MouseButtons.Alternate)
                {
                    // Right-Click Drag
                    if (pickedDrawable is EditableDrawable)
                    {
                        // The pivot is marked selected and added to the model, and its id is kept
                        // for OnMouseWheel and later removal.
                        var pivot = Model.CreateDrawable<PivotDrawable>();
                        pivot.Selected = true;
                        pivot.Origin = new Point((int)x, (int)y);

                        // Add pivot to Drawables without adding to SelectedDrawableIds
                        Model.AddDrawable(pivot);
                        m_currentRotationPivotId = pivot.Id;
                        DrawModel(true);
                    }
                    return;
                }
                else if (buttons == MouseButtons.Primary)
                {
                    // Releasing after a drag either runs the sweep selection, when the press hit
                    // nothing, or clears the grip selection of the dragged editable drawable.
                    if (m_isDrag) // sweep selection
                    {
                        if (pickedDrawable == null) // selecting control point grips is not supported yet
                        {
                            PerformSweepSelection();
                        }
                        else if (pickedDrawable is EditableDrawable)
                        {
                            // unselect grips
                            foreach (GripDrawable grip in (pickedDrawable as EditableDrawable).Grips.Values)
                                grip.Selected = false;
                        }

                        m_isDrag = false;
                        // StopDrawing also clears the preview bitmap, which removes the dashed
                        // sweep rectangle.
                        this.StopDrawing();
                    }
                    else if(!modifiers.HasFlag(Keys.Control))
                    {
                        Model.DeselectAll();
                        this.DrawableChanged?.Invoke(this, new CanvasDrawable.DrawableEventArgs(null, CanvasDrawable.DrawableEventArgs.StateType.DeselectAll));

                        if (pickedDrawable != null)
                        {
                            pickedDrawable.Selected = true;

                            // When a grip was clicked, the Selected event reports its owner
                            // drawable.
                            var owner = (pickedDrawable as GripDrawable)?.Owner ?? pickedDrawable;
                            this.DrawableChanged?.Invoke(this, new CanvasDrawable.DrawableEventArgs(owner, CanvasDrawable.DrawableEventArgs.StateType.Selected));
                        }
                    }
                        
                    // Each primary release on an editable drawable adds a new rotation pivot at
                    // the release point.
                    if (pickedDrawable is EditableDrawable)
                    {
                        // Create a rotation pivot which can be dragged and will determine the center of rotation
                        var pivot = Model.CreateDrawable<PivotDrawable>();
						pivot.Selected = true;
						pivot.Origin = new PointF(x, y);
                        Model.AddDrawable(pivot);
						m_currentRotationPivotId = pivot.Id;
                    }
                    
                    // The mask is refreshed here because selection or geometry may have changed
                    // during the drag.
                    DrawModel(true);
                    // Clearing the stored position makes the next move event a real change even at
                    // the same coordinates, and DrawPreview treats an empty position as "no
                    // pointer".
                    m_currentMousePos = PointF.Empty;
                    return;
                }
                else if (buttons == MouseButtons.Middle) 
                {
                    // In Navigate mode a middle click restarts the most recent drawing command, if
                    // there has been one.
                    if (LastDrawingCmd.HasValue)
                    {
                        StartDrawing(LastDrawingCmd.Value);
                        m_currentMousePos = PointF.Empty;
                        return;
                    }
                }
            }

            if (m_drawMode != Mode.Navigate)
            {
                // Remembered so the middle-click shortcut above can resume this command later.
                LastDrawingCmd = m_drawMode;
                // a drawing command is in progress

                // Check if there is a drawable located (within a radius) at the mouse position
                if (m_snapOn)
                {
                    // With snapping on, the clicked point is replaced by the nearest background
                    // pixel within the scaled radius, if one exists.
                    PointF pnt = GetNearestModelPixel(x, y, Utility.ScalePixels(SnapRadius));

                    if (pnt != PointF.Empty)
                    {
                        x = pnt.X;
                        y = pnt.Y;
                    }
                }
            }

            m_endDragPnt = new PointF(x, y);

            // Only the first click of a shape sets the start point; DrawPreview measures
            // rectangles from it.
            if (m_previewDrawable == null)
            {
                m_startMousePos = new PointF(x, y); // seed value for the next preview
            }
            
            switch (this.DrawMode)
            {
                // The first click creates the polyline with its first point and makes it the
                // preview; later primary clicks add points; a middle click ends the command.
                case Mode.DrawPolyline:
                    PolylineDrawable polyline = null;
                    if (m_previewDrawable == null)
                    {
                        polyline = Model.CreateDrawable<PolylineDrawable>();
                        DrawableChanged?.Invoke(this, new CanvasDrawable.DrawableEventArgs(polyline, CanvasDrawable.DrawableEventArgs.StateType.StartDrawing));
                        polyline.Origin = new PointF(x, y);
                        m_previewDrawable = polyline;
                        polyline.AddPoint(x, y);
                        m_previewDrawablePanel.Invalidate();
                    }
                    else
                    {
                        polyline = m_previewDrawable as PolylineDrawable;

                        if (buttons == MouseButtons.Middle) // middle click
                        {
                            // A polyline is committed only with at least two points; with fewer it
                            // is discarded, but drawing still stops.
                            if (polyline.PointCount >= 2)
                            {
                                // Committing follows a fixed order: add to the model, raise Added,
                                // then select and raise Selected.
                                Model.AddDrawable(polyline);
                                this.DrawableChanged?.Invoke(this, 
                                    new CanvasDrawable.DrawableEventArgs(polyline, CanvasDrawable.DrawableEventArgs.StateType.Added));

                                polyline.Selected = true;
                                this.DrawableChanged?.Invoke(this, new CanvasDrawable.DrawableEventArgs(
                                    polyline,
                                    CanvasDrawable.DrawableEventArgs.StateType.Selected));
                            }

                            this.StopDrawing();
                            DrawModel(true);
                        }
                        else
                        {
                            polyline.AddPoint(x, y);
                            m_previewDrawablePanel.Invalidate();
                        }
                    }
                    break;
                // Same click pattern as the polyline: points accumulate until a middle click, and
                // at least two points are needed to commit.
                case Mode.DrawCurve:
                    CurveDrawable curveDrawable = null;
                    if (m_previewDrawable == null)
                    {
                        curveDrawable = Model.CreateDrawable<CurveDrawable>();
                        DrawableChanged?.Invoke(this, new CanvasDrawable.DrawableEventArgs(curveDrawable, CanvasDrawable.DrawableEventArgs.StateType.StartDrawing));
                        curveDrawable.Origin = new PointF(x, y);
                        m_previewDrawable = curveDrawable;
                        curveDrawable.AddPoint(x, y);
                        m_previewDrawablePanel.Invalidate();
                    }
                    else
                    {
                        curveDrawable = m_previewDrawable as CurveDrawable;

                        if (buttons == MouseButtons.Middle) // middle click
                        {
                            if (curveDrawable.PointCount >= 2)
                            {
                                Model.AddDrawable(curveDrawable);
                                this.DrawableChanged?.Invoke(this,
                                    new CanvasDrawable.DrawableEventArgs(curveDrawable, CanvasDrawable.DrawableEventArgs.StateType.Added));

                                curveDrawable.Selected = true;
                                this.DrawableChanged?.Invoke(this, new CanvasDrawable.DrawableEventArgs(
                                    curveDrawable,
                                    CanvasDrawable.DrawableEventArgs.StateType.Selected));
                            }

                            this.StopDrawing();
                            DrawModel(true);
                        }
                        else
                        {
                            curveDrawable.AddPoint(x, y);
                            m_previewDrawablePanel.Invalidate();
                        }
                    }
                    break;
                // Same click pattern, but a polygon needs at least three points before it is
                // committed.
                case Mode.DrawPolygon:
                    PolygonDrawable polygon = null;
                    if (m_previewDrawable == null)
                    {
                        polygon = Model.CreateDrawable<PolygonDrawable>();
                        DrawableChanged?.Invoke(this, new CanvasDrawable.DrawableEventArgs(polygon, CanvasDrawable.DrawableEventArgs.StateType.StartDrawing));
                        polygon.Origin = new PointF(x, y);
                        m_previewDrawable = polygon;
                        polygon.AddPoint(x, y);
                        m_previewDrawablePanel.Invalidate();
                    }
                    else
                    {
                        polygon = m_previewDrawable as PolygonDrawable;

                        if (buttons == MouseButtons.Middle) // middle click
                        {
                            if (polygon.PointCount >= 3)
                            {
                                if (polygon.PointCount > 2)
                                {
                                    Model.AddDrawable(polygon);
                                    this.DrawableChanged?.Invoke(this, 
                                        new CanvasDrawable.DrawableEventArgs(polygon, CanvasDrawable.DrawableEventArgs.StateType.Added));

                                    polygon.Selected = true;
                                    this.DrawableChanged?.Invoke(this, new CanvasDrawable.DrawableEventArgs(
                                        polygon,
                                        CanvasDrawable.DrawableEventArgs.StateType.Selected));
                                }
                            }

                            this.StopDrawing();
                            DrawModel(true);
                        }
                        else
                        {
                            polygon.AddPoint(x, y);
                            m_previewDrawablePanel.Invalidate();
                        }
                    }
                    break;
                // The first click fixes one corner as Origin; the second click sets the opposite
                // corner as an offset from it and commits at once.
                case Mode.DrawRect:
                    RectDrawable rectDrawable = null;
                    if (m_previewDrawable == null)
                    {
                        rectDrawable = Model.CreateDrawable<RectDrawable>();
                        DrawableChanged?.Invoke(this, new CanvasDrawable.DrawableEventArgs(rectDrawable, CanvasDrawable.DrawableEventArgs.StateType.StartDrawing));
                        m_previewDrawable = rectDrawable;
                        rectDrawable.Origin = new PointF(x, y);
                        m_previewDrawablePanel.Invalidate();
                    }
                    else
                    {
                        rectDrawable = m_previewDrawable as RectDrawable;
                        // The corner is passed relative to Origin: Origin (10, 20) and a click at
                        // (60, 45) give (50, 25).
                        rectDrawable.SetTopRightCorner(
                            x - rectDrawable.Origin.X, 
                            y - rectDrawable.Origin.Y);
                        Model.AddDrawable(rectDrawable);
                        this.DrawableChanged?.Invoke(this,
                            new CanvasDrawable.DrawableEventArgs(rectDrawable, CanvasDrawable.DrawableEventArgs.StateType.Added));

                        rectDrawable.Selected = true;
                        this.DrawableChanged?.Invoke(this, new CanvasDrawable.DrawableEventArgs(
                            rectDrawable,
                            CanvasDrawable.DrawableEventArgs.StateType.Selected));

                        this.StopDrawing();
                        DrawModel(true);
                    }
                    break;
                // A text drawable is committed on the first click and drawing stops at once, so
                // there is no preview stage.
                case Mode.Text:
                    TextDrawable textDrawable = null;
                    if (m_previewDrawable == null)  // TextDrawable 
                    {
                        textDrawable = Model.CreateDrawable<TextDrawable>();
                        DrawableChanged?.Invoke(this, new CanvasDrawable.DrawableEventArgs(textDrawable, CanvasDrawable.DrawableEventArgs.StateType.StartDrawing));
                        textDrawable.Origin = new PointF(x, y);
                        Model.AddDrawable(textDrawable);
                        this.DrawableChanged?.Invoke(this,
                            new CanvasDrawable.DrawableEventArgs(textDrawable, CanvasDrawable.DrawableEventArgs.StateType.Added));

                        textDrawable.Selected = true;
                        this.DrawableChanged?.Invoke(this, new CanvasDrawable.DrawableEventArgs(
                            textDrawable,
                            CanvasDrawable.DrawableEventArgs.StateType.Selected));

                        this.StopDrawing();
                        DrawModel(true);
                    }
                    break;
                case Mode.Navigate:
                    // Releases in Navigate mode that no earlier branch returned from also clear
                    // the stored pointer position.
                    m_currentMousePos = PointF.Empty;
                    break;
            }

            m_snapPoint = PointF.Empty; // enlever mode snap
        }

        /// <summary>
        /// Rotates selected editable drawables around the current pivot, but only while the pivot
        /// still exists in the model.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if (m_currentRotationPivotId != -1 && Model.Drawables.ContainsKey(m_currentRotationPivotId))
            {
                var drawablePivot = Model.Drawables[m_currentRotationPivotId];
                foreach (int id in Model.SelectedDrawableIds) 
                {
                    EditableDrawable drawable = Model.GetDrawable(id) as EditableDrawable;
                    if (drawable != null)
                    {
                        var canvas2World = Model.GetCanvas2World();

                        // The pivot is kept in canvas pixels and mapped to world coordinates so
                        // rotation happens in the same space as the cached world geometry.
                        Point3d pivotCenter = new Point3d(drawablePivot.Origin.X, drawablePivot.Origin.Y, 0);
                        pivotCenter.Transform(canvas2World);

                        // User holds a key that enables finer rotation adjustment
                        var digitPercision = e.Modifiers.HasFlag(Keys.Shift) ? .01 : .05;

                        drawable.Rotate(
                            e.Delta.Height * digitPercision,
                            Rhino.Geometry.Vector3d.ZAxis,
                            pivotCenter);
                        DrawableChanged?.Invoke(this, new CanvasDrawable.DrawableEventArgs(drawable, CanvasDrawable.DrawableEventArgs.StateType.Modified));
                    }
                }

                DrawModel(true);
            }
        }

        /// <summary>
        /// Returns the mask background color for coordinates outside the bitmap, so the border
        /// checks in PerformSweepSelection may probe one pixel beyond the edge.
        /// </summary>
        private Color GetMaskPixel(int x, int y)
        {
            if (x < 0 || y < 0 || x >= m_selectionMask.Width || y >= m_selectionMask.Height)
                return Model.SelectionMaskBackColor;
            return m_selectionMask.GetPixel(x, y);
        }

        /// <summary>
        /// Replaces the selection with drawables found in the mask inside the swept rectangle; a
        /// left-to-right sweep keeps only fully enclosed ones, a right-to-left sweep keeps any
        /// touched one.
        /// </summary>
        private void PerformSweepSelection()
        {
            foreach (var drawable in Model.Drawables)
            {
                // Every drawable in the model is deselected first, not just the listed selection.
                drawable.Value.Selected = false;
            }
            this.DrawableChanged?.Invoke(this, new CanvasDrawable.DrawableEventArgs(null, CanvasDrawable.DrawableEventArgs.StateType.DeselectAll));

            // ordered selection indicates if the selection is made to the left 
            // or to the right (ie. if entire or partial selection)
            bool ordered = m_endDragPnt.X > m_startDragPnt.X;
            // Corners are normalized, so dragging from (50, 60) to (10, 20) scans x 10 to 50 and y
            // 20 to 60, both inclusive.
            int start = (int)Math.Min(m_startDragPnt.X, m_endDragPnt.X);
            int end = (int)Math.Max(m_startDragPnt.X, m_endDragPnt.X);
            int top = (int)Math.Min(m_startDragPnt.Y, m_endDragPnt.Y);
            int bottom = (int)Math.Max(m_startDragPnt.Y, m_endDragPnt.Y);

            HashSet<int> candidateDrawableIds = new HashSet<int>();
            for (int i = start; i <= end; i++)
            {
                for (int j = top; j <= bottom; j++)
                {
                    Color maskColor = GetMaskPixel(i, j);
                    int drawableId = maskColor.ToArgb();

                    if (maskColor != Model.SelectionMaskBackColor && Model.Drawables.ContainsKey(drawableId))
                    {
                        CanvasDrawable d = Model.Drawables[drawableId];
                        // In a left-to-right sweep grips are never candidates, so only whole
                        // drawables are selected.
                        if (ordered && d is GripDrawable)
                            // when selecting from the left of the screen to the right, do not select grips, meaning 
                            // only full selection of a drawable is valid to select its control points
                            continue;
                        candidateDrawableIds.Add(drawableId);
                    }
                }   
            }

            if (ordered)
            {
                // when making a selection from the left of the screen to the right, remove all drawables
                // that intersect with the border of the sweeping rectangle
                for (int i = start - 1; i < end + 1 && candidateDrawableIds.Count != 0; i++)
                {
                    Color maskColor = GetMaskPixel(i, top - 1);
                    int drawableId = maskColor.ToArgb();

                    if (maskColor != Model.SelectionMaskBackColor && candidateDrawableIds.Contains(drawableId))
                    {
                        candidateDrawableIds.Remove(drawableId);
                    }

                    maskColor = GetMaskPixel(i, bottom + 1);
                    drawableId = maskColor.ToArgb();

                    if (maskColor != Model.SelectionMaskBackColor && candidateDrawableIds.Contains(drawableId))
                    {
                        candidateDrawableIds.Remove(drawableId);
                    }
                }
                
                for (int j = top; j < bottom && candidateDrawableIds.Count != 0; j++)
                {
                    Color maskColor = GetMaskPixel(start - 1, j);
                    int drawableId = maskColor.ToArgb();

                    if (maskColor != Model.SelectionMaskBackColor && candidateDrawableIds.Contains(drawableId))
                    {
                        candidateDrawableIds.Remove(drawableId);
                    }

                    maskColor = GetMaskPixel(end + 1, j);
                    drawableId = maskColor.ToArgb();

                    if (maskColor != Model.SelectionMaskBackColor && candidateDrawableIds.Contains(drawableId))
                    {
                        candidateDrawableIds.Remove(drawableId);
                    }
                }
            }
            
            // Each surviving id is selected and reported separately, after the single DeselectAll
            // event.
            foreach (int drawableId in candidateDrawableIds)
            {
                Model.Drawables[drawableId].Selected = true;
                DrawableChanged?.Invoke(this, new CanvasDrawable.DrawableEventArgs(Model.Drawables[drawableId], CanvasDrawable.DrawableEventArgs.StateType.Selected));
            }
        }

        /// <summary>
        /// Searches the background bitmap, not the scene, for the nearest pixel near (x, y) that
        /// differs from the canvas background color, so snapping targets the background image.
        /// </summary>
        private PointF GetNearestModelPixel(float x, float y, int radius) 
        {
            return Utility.GetNearestBitmapPixel(m_backgroundBmp, (int)x, (int)y, radius, BackgroundColor);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            // The bitmaps are recreated before the base handler runs.
            ResizeBitmaps();
            base.OnSizeChanged(e);
        }

        /// <summary>
        /// Any shape in progress is discarded before switching, so DrawModeChanged fires twice:
        /// once for Navigate, once for the new mode.
        /// </summary>
        public void StartDrawing(Mode drawMode)
        {
            StopDrawing();
            this.DrawMode = drawMode;
        }

        /// <summary>
        /// Drops the preview drawable without adding it to the model, clears the preview bitmap and
        /// returns to Navigate mode.
        /// </summary>
        public void StopDrawing()
        {
            m_previewDrawable = null;
            m_startMousePos = PointF.Empty;
            m_currentPreviewBmp = GetBlankBitmap(m_currentPreviewBmp);
            this.DrawMode = Mode.Navigate;
        }

        /// <summary>
        /// Converts a world-space Rhino curve into canvas drawables; a PolyCurve is split into
        /// segments and each supported segment becomes its own selected drawable.
        /// </summary>
        public bool ImportCurve(Curve curve) 
        {
            // Points are mapped from world to canvas pixels and truncated to integers.
            var world2Canvas = Model.GetWorld2Canvas();

            Curve[] segments;
            if (curve is PolyCurve)
            {
                segments = (curve as PolyCurve).DuplicateSegments();
            }
            else 
            {
                // use the same interface for logic reuse
                segments = new Curve[]{ curve };
            }

            bool result = false;

            // Shared commit step for every converted segment: add to the model, raise Added, then
            // select and raise Selected.
            Action<CanvasDrawable> finalizeDrawable = (drawable) =>
            {
                Model.AddDrawable(drawable);
                DrawableChanged?.Invoke(this, new CanvasDrawable.DrawableEventArgs(drawable,
                    CanvasDrawable.DrawableEventArgs.StateType.Added));

                drawable.Selected = true;
                this.DrawableChanged?.Invoke(this, new CanvasDrawable.DrawableEventArgs(
                    drawable,
                    CanvasDrawable.DrawableEventArgs.StateType.Selected));
            };

            foreach (var seg in segments) 
            {
                // A line segment becomes a two-point polyline from its start to its end.
                if (seg is LineCurve)
                {
                    PolylineDrawable drawable = new PolylineDrawable();
                    var p0 = seg.PointAtStart;
                    var p1 = seg.PointAtEnd;
                    p0.Transform(world2Canvas); 
                    p1.Transform(world2Canvas); 

                    drawable.AddPoint((int)p0.X, (int)p0.Y);
                    drawable.AddPoint((int)p1.X, (int)p1.Y);
                    finalizeDrawable(drawable);
                }
                else if (seg is PolylineCurve)
                {
                    PolylineDrawable drawable = new PolylineDrawable();
                    var pLine = seg as PolylineCurve;
                    foreach (var pnt in pLine.ToPolyline()) 
                    {
                        var canvasPnt = pnt;
                        canvasPnt.Transform(world2Canvas);
                        drawable.AddPoint((int)canvasPnt.X, (int)canvasPnt.Y);
                    }
                    finalizeDrawable(drawable);
                }
                else if (seg is NurbsCurve)
                {
                    CurveDrawable drawable = new CurveDrawable();
                    var nurbs = (seg as NurbsCurve);

                    // this is a quick but inaccurate approach to convert a nurbs curve into a canvas curve
                    nurbs.MakePiecewiseBezier(true);
                    foreach (var pnt in nurbs.GrevillePoints())
                    {
                        var canvasPnt = pnt;
                        canvasPnt.Transform(world2Canvas);
                        drawable.AddPoint(canvasPnt.X.ToInt(), canvasPnt.Y.ToInt());
                    }
                    finalizeDrawable(drawable);
                }
                else
                {
                    // Any other segment type is skipped and this flag is set, so the method
                    // returns false whenever at least one segment could not be converted, even
                    // though the others were added.
                    result = true; // not all crtes were converted
                }
            }

            // One redraw with the mask refresh happens after all segments, so the imported
            // drawables can be picked at once.
            this.DrawModel(true);
            return !result;
        }
        
        /// <summary>
        /// Repaints every drawable into the scene bitmap and, when drawSelectionMask is true and no
        /// shape is in progress, repaints the id mask used for picking.
        /// </summary>
        public void DrawModel(bool drawSelectionMask = false) 
        {
            if (Model == null)
                return;

            // SetBackground(null) fills the background with the canvas color, but it returns
            // before creating the bitmap when the control is not loaded yet.
            if (m_backgroundBmp == null)
                SetBackground(null);

            // The scene bitmap is kept the same size as the background so both panels scale alike.
            if (m_sceneBmp == null || m_sceneBmp.Width != m_backgroundBmp.Width || m_sceneBmp.Height != m_backgroundBmp.Height)
                m_sceneBmp = new Bitmap(m_backgroundBmp.Width, m_backgroundBmp.Height, PixelFormat.Format32bppRgba);

            if (drawSelectionMask && m_selectionMask == null) // used for selection purpose
                m_selectionMask = new Bitmap(Width, Height, PixelFormat.Format32bppRgba);

            m_sceneBmp = GetBlankBitmap(m_sceneBmp);
            
            using (var g = new Graphics(m_sceneBmp))
            {
                if (Model.Drawables.Count != 0)
                {
                    // draw each FigureDrawable to the scene Bitmap
                    foreach (var drawable in Model.Drawables)
                    {
                        var d = drawable.Value;

                        // using the cached world geometry, only the transforms has to be recomputed
                        if (Model.ModelTransforms.World2Canvas != Transform.Identity && d.WorldGeometry != null)
                            d.DrawFromGeo(g, this.SelectionColor, Model.ModelTransforms.World2Canvas, Model.ModelTransforms.ScaleW2C);
                        else
                        {
                            d.Draw(g, this.SelectionColor, null, (float)(d.LineWidth * Model.ModelTransforms.ScaleW2C));
                            d.ComputeWorldGeometry(Model.ModelTransforms.Canvas2World); // in case the geometry was not cached
                        }
                    }

                    // The mask is not updated while a preview drawable exists, so picking keeps
                    // using the last committed state.
                    if (m_previewDrawable == null & drawSelectionMask)
                    {
                        using (var gm = new Graphics(m_selectionMask))
                        {
                            // Filling with SelectionMaskBackColor first makes every uncovered
                            // pixel read as "no drawable".
                            SolidBrush brush = new SolidBrush(Model.SelectionMaskBackColor);

                            // render the selection image
                            gm.FillRectangle(brush, new Rectangle(0, 0, Width, Height));

                            foreach (var drawable in Model.Drawables)
                            {
                                var d = drawable.Value;

                                // Pivots are left out of the mask, so a click on one is resolved
                                // to whatever lies beneath it.
                                if (d is PivotDrawable)
                                    continue; //never draw pivot to assure correct selection highlighting colors

                                d.DrawMask(gm, null, Model.ModelTransforms.ScaleW2C);
                            }
                        }
                    }
                }

                m_scenePanel.Invalidate();

                // redraw the preview for new position of m_previewDrawable's grips
                // This occurs when dragging a grip of an Editable drawable
                if (m_previewDrawable != null || (m_snapOn && m_snapPoint != PointF.Empty))
                    DrawPreview();
            }
        }

        /// <summary>
        /// Draws the in-progress shape with the pointer, or snap point, temporarily added as its
        /// last point, then removes that point so the stored drawable is unchanged.
        /// </summary>
        private void DrawPreview() 
        {
            bool snapFlag = m_snapOn && m_snapPoint != PointF.Empty;

            // With no shape in progress or no known pointer position, the preview is cleared; only
            // a snap marker can still be drawn.
            if (m_previewDrawable == null || m_currentMousePos == PointF.Empty) 
            {
				m_currentPreviewBmp = GetBlankBitmap(m_currentPreviewBmp);
                if (!snapFlag)
                {
					return;
                }
			}
     
            // Removes the temporary point that this method added; rectangles have none, so they
            // are left as they are.
            Action<CanvasDrawable> popLastDrawablePoint = (d) => 
            {
                if (d is PolylineDrawable || d is PolygonDrawable)
                    (m_previewDrawable as PolylineDrawable).PopLastPoint();
                else if (d is CurveDrawable)
                    (m_previewDrawable as CurveDrawable).PopLastPoint();
            };

            BoundingBox? bbox = null;

            // When drawing a drawable the preview needs to be cropped to the dimensions of its bounding box.
            int previewWidth = 0;
            int previewHeight = 0;

            if (m_previewDrawable != null) 
            {
                // A snap target overrides the raw pointer position for the temporary point.
                PointF pnt = snapFlag ? m_snapPoint : m_currentMousePos;

                if (m_previewDrawable is RectDrawable)
                {
                    (m_previewDrawable as RectDrawable).SetTopRightCorner(pnt.X - m_startMousePos.X, pnt.Y - m_startMousePos.Y);
                }
                else if (m_previewDrawable is PolylineDrawable || m_previewDrawable is PolygonDrawable)
                {
                    (m_previewDrawable as PolylineDrawable).AddPoint(pnt.X, pnt.Y);
                }
                else if (m_previewDrawable is CurveDrawable)
                {
                    (m_previewDrawable as CurveDrawable).AddPoint(pnt.X, pnt.Y);
                }

                bbox = m_previewDrawable.GetBoundingBox();

                // An invalid bounding box means there is nothing to show; the temporary point is
                // still removed before returning.
                if (!bbox.Value.IsValid)
                {
                    m_currentPreviewBmp = GetBlankBitmap(m_currentPreviewBmp);
                    popLastDrawablePoint(m_previewDrawable);
                    return;
                }

                previewWidth = bbox.Value.Diagonal.X.ToInt();
                previewHeight = bbox.Value.Diagonal.Y.ToInt();
                // A box 1 pixel wide or high or less, for example while a line is still horizontal
                // or vertical, is not shown: the preview is cleared and the temporary point
                // removed.
                if (previewWidth <= 1 || previewHeight <= 1)
                {
                    // bounding box is too small, something went wrong
                    popLastDrawablePoint(m_previewDrawable);
                    m_currentPreviewBmp = GetBlankBitmap(m_currentPreviewBmp);
                    return;
                }
            }

            // Padding around the shape is the larger of its line width and the scaled snap radius,
            // so thick strokes and the snap marker are not cut off.
            int drawableDeltaLineWidth = Math.Max((int)(m_previewDrawable?.LineWidth ?? 0),
                Utility.ScalePixels(SnapRadius));

            m_currentPreviewBmp = GetBlankBitmap(m_currentPreviewBmp);
            using (var g = new Graphics(m_currentPreviewBmp))
            {
                // draw drawable on preview bitmap
                // note that the bounding box offset is applied in the paint callback
                m_previewDrawable?.Draw(g, SelectionColor, null, null);

                // Draws snap point(square) (used to help pointer when snapToBackground is on)
                if (m_snapOn && m_snapPoint != PointF.Empty)
                {
                    // scale with canvas size
                    int rectSize = Utility.ScalePixels(SnapRadius);
                    // scale preview line with
                    float halfRectSize = rectSize * .5f;
                    float previewLineWidth = rectSize / 10f;
                    // The marker is a white square of the scaled snap radius centered on the snap
                    // point, outlined with a thin pen.
                    g.DrawRectangle(new Pen(Colors.White, .2f * previewLineWidth), m_snapPoint.X - halfRectSize, m_snapPoint.Y - halfRectSize, rectSize, rectSize);
                }
            }
            
            if (m_previewDrawable != null)
                popLastDrawablePoint(m_previewDrawable);

            // Without a preview drawable the crop region is built around the snap point alone,
            // giving a box of size zero plus padding.
            if (!bbox.HasValue)
                bbox = new BoundingBox(new List<Point3d>
                {
                    new Point3d(m_snapPoint.X, m_snapPoint.Y, 0)
                });

            // With the box minimum at (100, 50), diagonal (40, 30) and padding 10, the offset is
            // (90, 40) and the size is 40 + 22 by 30 + 22, that is 62 by 52.
            m_previewOffsetPoint = new PointF(bbox.Value.Min.X.ToInt() - drawableDeltaLineWidth,
                bbox.Value.Min.Y.ToInt() - drawableDeltaLineWidth);

            int lineWidthPad = (1 + drawableDeltaLineWidth) * 2; // +1 is for antialaising pixel
            m_previewRectSize = new Size(previewWidth + lineWidthPad, previewHeight + lineWidthPad);

            m_previewDrawablePanel.Invalidate();
        }

        /// <summary>
        /// Draws the dashed sweep rectangle between the drag start and the current pointer into the
        /// preview bitmap.
        /// </summary>
        private void DrawSelectionRectangle()
        {
            PointF p = new PointF(
                Math.Min(m_startDragPnt.X, m_currentMousePos.X),
                Math.Min(m_startDragPnt.Y, m_currentMousePos.Y));
            float w = Math.Abs(m_currentMousePos.X - m_startDragPnt.X);
            float h = Math.Abs(m_currentMousePos.Y - m_startDragPnt.Y);

            // A zero-width or zero-height rectangle is not drawn, leaving the previous preview as
            // it was.
            if (w == 0 || h == 0)
                return;

            m_currentPreviewBmp = GetBlankBitmap(m_currentPreviewBmp); // Efface le bitmap de preview

            using (var g = new Graphics(m_currentPreviewBmp))
            {
                Pen paint = new Pen(Colors.LightSlateGray, 1);
                
                paint.DashStyle = DashStyles.Dash;
                g.DrawRectangle(paint, p.X, p.Y, w, h);
            }

            // invalidate the preview panel
            m_previewOffsetPoint = new PointF(p.X - 1, p.Y - 1);
            m_previewRectSize = new SizeF(w + 2, h + 2);
            m_previewDrawablePanel.Invalidate();
        }

        /// <summary>
        /// Removes a drawable through the model and, on success, reports Deleted followed by
        /// DeselectAll and refreshes scene and mask.
        /// </summary>
        public bool DeleteDrawable(int id)
        {
            // The drawable is fetched before deletion so the event can still carry it.
            CanvasDrawable deletedDrawable = Model.GetDrawable(id); // backup
            bool result = Model.DeleteDrawable(id);
            
            if (result)
            {
                DrawableChanged?.Invoke(this, new CanvasDrawable.DrawableEventArgs(deletedDrawable,
                    CanvasDrawable.DrawableEventArgs.StateType.Deleted));
                DrawableChanged?.Invoke(this, new CanvasDrawable.DrawableEventArgs(
                    null,
                    CanvasDrawable.DrawableEventArgs.StateType.DeselectAll));
                DrawModel(true);
            }

            return result;
        }

        /// <summary>
        /// This method is called when the backspace key is pressed.
        /// As long as there is a drawable being drawn there is a preview drawable,
        /// so the method checks if there is a preview and what kind of drawable it is
        /// to decide what it has to do.
        /// </summary>
        /// <returns></returns>
        public bool PopLastDrawingPoint() 
        {
            // There is no preview drawable. So pressing the backspace key should not do anything
            if (m_previewDrawable == null)
                return false;

            switch (m_drawMode) 
            {
                // For rectangles just restart the drawing process
                case Mode.DrawRect:
                    // A rectangle has no point list to shorten, so undo restarts the rectangle
                    // command and drops its first corner.
                    StopDrawing();
                    StartDrawing(Mode.DrawRect);
                    return true;
                // These drawables contain points. Remove one.
                case Mode.DrawPolyline:
                case Mode.DrawPolygon:
                    (m_previewDrawable as PolylineDrawable)?.PopLastPoint();
                    return true;
                case Mode.DrawCurve:
                    (m_previewDrawable as CurveDrawable)?.PopLastPoint();
                    return true;
            }
            return false;
        }


        /// <summary>
        /// Builds a new bitmap of the same size as the given one from the pinned buffer; the buffer
        /// is pinned only while the bitmap is created and converted to Eto.
        /// </summary>
        private Bitmap GetBlankBitmap(Bitmap original) 
        {
            var ptr = GCHandle.Alloc(m_transparentBitmapData, GCHandleType.Pinned);

            // The stride is width*4 bytes, which matches the layout of m_transparentBitmapData as
            // long as the bitmap has the control's current size.
            var bitmap = new System.Drawing.Bitmap(original.Width, original.Height, 
                original.Width * 4, System.Drawing.Imaging.PixelFormat.Format32bppArgb, ptr.AddrOfPinnedObject())
                .ToEto();
            ptr.Free();
            return bitmap;
        }

        /// <summary>
        /// Controls include modes for drawing shapes
        /// </summary>
        public enum Mode
        {
            /// <summary>
            /// The first four modes build shapes over several clicks in PerformMouseUp, and Text
            /// places a drawable with one click.
            /// </summary>
            DrawRect,
            DrawPolyline,
            DrawCurve,
            DrawPolygon,
            Text,
            /// <summary>
            /// The idle mode, in which the mouse selects, drags, sweeps and places rotation pivots
            /// instead of drawing.
            /// </summary>
            Navigate
        }
    }
}
