/*
 * Extends a point getter with point and circle lists for callers to fill, plus a mouse callback
 * whose DragFlag tracks whether the left button is held.
 */
using System.Collections.Generic;

using Rhino;
using Rhino.Commands;
using Rhino.UI;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace IxdeTo
{
    public class CustomGetDragPoint : Rhino.Input.Custom.GetPoint
    {
        public List<Rhino.Geometry.Point3d> CenterList = new List<Rhino.Geometry.Point3d>();
        public List<Rhino.Geometry.Circle> CircleList = new List<Rhino.Geometry.Circle>();
        public CustomMouseCallback Callback = new CustomMouseCallback();

        public class CustomMouseCallback : MouseCallback
        {
            public bool DragFlag;
            
            public CustomMouseCallback()
            {
                // Enabling here starts mouse tracking as soon as the outer class's field
                // initializer creates the callback.
                base.Enabled = true;
            }

            protected override void OnMouseUp(MouseCallbackEventArgs e)
            {
                base.OnMouseUp(e);
                // Any button release clears the flag, so releasing another button mid-drag also
                // ends it.
                DragFlag = false;
            }

            protected override void OnMouseDown(MouseCallbackEventArgs e)
            {
                base.OnMouseDown(e);
                if (MouseButton.Left == e.MouseButton)
                {
                    DragFlag = true;
                }
                
            }
        }
    }
}
