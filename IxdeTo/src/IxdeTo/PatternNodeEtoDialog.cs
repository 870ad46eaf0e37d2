using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;

namespace IxdeTo
{
    /// <summary>
    /// Base of the node dialogs: keyboard and mouse shortcuts, picking in the viewport while the
    /// dialog steps aside, and a preview conduit (DynamicDraw) that lives as long as the dialog.
    /// </summary>
    public abstract class PatternNodeEtoDialog : RestorableDialog
    {
        /// <summary>
        /// Draws the dialog's preview; lambdas, method groups and FenreRio.UX.CustomDrawDelegate
        /// values written in the subclasses bind to this nested type.
        /// </summary>
        public delegate void CustomDrawDelegate(DrawEventArgs e);

        /// <summary>
        /// Preview conduit of a dialog: draws CurveToDraw and CurvesToDraw in DrawColor and
        /// CurveThickness, then calls DrawFunc, in the pass given by DrawType.
        /// </summary>
        public class CustomConduit : DisplayConduit
        {
            public enum PipelineDrawType
            {
                PostDrawObjects,
                Foreground,
            }

            public CustomDrawDelegate DrawFunc { get; set; }
            public Curve CurveToDraw { get; set; }
            public List<Curve> CurvesToDraw { get; set; }
            public PipelineDrawType DrawType { get; set; } = PipelineDrawType.PostDrawObjects;
            public int CurveThickness { get; set; } = 1;
            public System.Drawing.Color DrawColor { get; set; } = System.Drawing.Color.Red;

            protected override void PostDrawObjects(DrawEventArgs e)
            {
                if (DrawType == PipelineDrawType.PostDrawObjects)
                    Draw(e);
            }

            protected override void DrawForeground(DrawEventArgs e)
            {
                if (DrawType == PipelineDrawType.Foreground)
                    Draw(e);
            }

            private void Draw(DrawEventArgs e)
            {
                if (CurveToDraw != null)
                    e.Display.DrawCurve(CurveToDraw, DrawColor, CurveThickness);
                if (CurvesToDraw != null)
                {
                    foreach (var curve in CurvesToDraw)
                    {
                        if (curve != null)
                            e.Display.DrawCurve(curve, DrawColor, CurveThickness);
                    }
                }
                DrawFunc?.Invoke(e);
            }
        }

        private readonly Dictionary<Keys, Action> m_keyMap = new Dictionary<Keys, Action>();
        private readonly Dictionary<MouseButtons, Action> m_mouseMap = new Dictionary<MouseButtons, Action>();
        private bool m_keyMappingsEnabled = true;
        private bool m_closeOnEscape = true;

        /// <summary>
        /// The preview conduit; enabled while the dialog is shown.
        /// </summary>
        public CustomConduit DynamicDraw { get; } = new CustomConduit();

        public override DialogResult DialogResult { get; protected set; } = DialogResult.None;

        protected PatternNodeEtoDialog()
        {
            KeyDown += OnMappedKeyDown;
            MouseDown += OnMappedMouseDown;
            Shown += (s, e) =>
            {
                DynamicDraw.Enabled = true;
                try
                {
                    SafeOnShown();
                }
                catch (Exception ex)
                {
                    Logger.Error("Error on showing a dialog: " + ex.Message);
                    Logger.Error(ex.StackTrace);
                }
                RhinoDoc.ActiveDoc?.Views.Redraw();
            };
            Closed += (s, e) =>
            {
                DynamicDraw.Enabled = false;
                RhinoDoc.ActiveDoc?.Views.Redraw();
            };
        }

        /// <summary>
        /// Fills the controls from the node's values.
        /// </summary>
        protected virtual void FillForm()
        {
        }

        /// <summary>
        /// Hooks the controls' events.
        /// </summary>
        protected virtual void MapEvents()
        {
        }

        /// <summary>
        /// Runs once the dialog is shown; exceptions are logged, not thrown.
        /// </summary>
        protected virtual void SafeOnShown()
        {
        }

        /// <summary>
        /// Runs the action when the key is pressed in the dialog (a later mapping replaces an
        /// earlier one of the same key).
        /// </summary>
        public void MapKey(Keys key, Action action)
        {
            m_keyMap[key] = action;
        }

        /// <summary>
        /// Runs the action when the key is pressed together with the modifier keys.
        /// </summary>
        public void MapKey(Keys key, Keys modifiers, Action action)
        {
            m_keyMap[key | modifiers] = action;
        }

        public void MapMouseButton(MouseButtons button, Action action)
        {
            m_mouseMap[button] = action;
        }

        /// <summary>
        /// Stops the key shortcuts, e.g. while a text box has the focus.
        /// </summary>
        public void DisableKeyMappings()
        {
            m_keyMappingsEnabled = false;
        }

        public void EnableKeyMappings()
        {
            m_keyMappingsEnabled = true;
        }

        /// <summary>
        /// Escape no longer cancels and closes the dialog.
        /// </summary>
        public void DisableCloseOnEscape()
        {
            m_closeOnEscape = false;
        }

        private void OnMappedKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Handled)
                return;
            if (m_keyMappingsEnabled && m_keyMap.TryGetValue(e.KeyData, out var action))
            {
                e.Handled = true;
                action();
            }
            else if (e.KeyData == Keys.Escape && m_closeOnEscape)
            {
                e.Handled = true;
                DialogResult = DialogResult.Cancel;
                Close();
            }
        }

        private void OnMappedMouseDown(object sender, MouseEventArgs e)
        {
            if (!e.Handled && m_mouseMap.TryGetValue(e.Buttons, out var action))
            {
                e.Handled = true;
                action();
            }
        }

        /// <summary>
        /// Hides the dialog while the handler picks in the viewport, then shows it again.
        /// </summary>
        public void PatternNodePushButton(EventHandler<EventArgs> handler)
        {
            bool wasVisible = Visible;
            Visible = false;
            try
            {
                handler?.Invoke(this, EventArgs.Empty);
            }
            finally
            {
                Visible = wasVisible;
                RhinoDoc.ActiveDoc?.Views.Redraw();
            }
        }

        public void PushPickButton(EventHandler<EventArgs> handler)
        {
            PatternNodePushButton(handler);
        }

        /// <summary>
        /// Lets the user add objects to the current selection, the dialog set aside meanwhile.
        /// </summary>
        /// <returns>true when at least one object was selected</returns>
        public bool AddToSelection(GetObject getObject)
        {
            getObject.EnablePreSelect(true, true);
            getObject.DeselectAllBeforePostSelect = false;
            GetResult result = GetResult.Cancel;
            PatternNodePushButton((s, e) => result = getObject.GetMultiple(1, 0));
            return result == GetResult.Object && getObject.ObjectCount > 0;
        }

        public bool ShowSemiModalEto(RhinoDoc doc, Window parent = null)
        {
            return EtoUtils.ShowSemiModalEto(this, doc, parent);
        }

        public bool ShowModalEto(Window parent = null)
        {
            return EtoUtils.ShowModalEto(this, parent);
        }
    }
}
