/*
 * Edits the offset points of a MarginNode in place, working against the node's parent curve. Every
 * change goes through Preview: WriteBack first copies the stepper and checkbox into the node, then
 * the margin geometry and a draw function are rebuilt from it. Two fields decide what the stepper
 * edits. m_selectedPoint picks a single offset point, and m_uniformOffset, when nothing is
 * selected, lets one value overwrite all points. The add, remove, edit and move tools ask for
 * points constrained to the curve. SelectOffsetPoint maps a picked point to an existing offset
 * point by curve parameter. FillForm reads OffsetPoints[0], so the node needs at least one offset
 * point.
 */
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI.Controls;

namespace FenreRio.UX
{
    /// <summary>
    /// Dialog allowing to edit margin values of a margin node
    /// </summary>
    public class MarginDialog : PatternNodeEtoDialog
    {
        /// <summary>
        /// Horizontal spacing of the top row that holds the stepper, the icon and the smooth
        /// checkbox.
        /// </summary>
        private const int k_spacing = 10;
        Curve m_originalCurve;
        MarginNode m_node;
        /// <summary>
        /// When null, stepper edits apply to the whole node. Otherwise they change only this
        /// point's offset.
        /// </summary>
        MarginNode.OffsetPoint m_selectedPoint;
        /// <summary>
        /// True when every offset point has the same offset. Only then does WriteBack copy the
        /// stepper value onto all points while nothing is selected.
        /// </summary>
        private bool m_uniformOffset = true;
        private Size m_buttonSize = new Size(40, 30);


        public MarginDialog(MarginNode node, bool uniformOffset = true)
        {
            InitializeComponent();

            m_uniformOffset = uniformOffset;
            m_node = node;
            // Offset point parameters and positions are all evaluated on this curve. Preview skips
            // drawing when it is null.
            m_originalCurve = node.GetParentGeometry();
            FillForm();
            LocalizeForm();
            MapEvents();
            m_addPointBtn.Click += OnPointAdding;
            m_editPointBtn.Click += OnPointEdit;
            m_removePointBtn.Click += OnPointRemove;
            m_movePointBtn.Click += OnPointMove;
            m_okBtn.Click += OnOkClicked;
            // Both the stepper and the checkbox route to OnUpdate, which rewrites the node and
            // refreshes the preview.
            m_offsetDistanceUpDown.ValueChanged += OnUpdate;
            m_smoothChk.CheckedChanged += OnUpdate;
            m_flipBtn.Click += (sender, evt) =>
            {
                m_node.Flip = !m_node.Flip;
                Preview();
            };
            Preview();
        }


        public override void SetDefaultButton()
        {
            DefaultButton = m_okBtn;
        }

        protected override void FillForm()
        {
            // The stepper shows the first point's offset. For offsets 2, 2 and 3 it shows 2, and
            // the loop below sets m_uniformOffset to false.
            double offset = m_node.OffsetPoints[0].Offset;
            bool smooth = m_node.Smooth;
            m_offsetDistanceUpDown.Value = offset;
            m_smoothChk.Checked = smooth;

            m_uniformOffset = true;
            foreach (var offsetPt in m_node.OffsetPoints)
            {
                if(offsetPt.Offset != offset)
                {
                    m_uniformOffset = false;
                }
            }
        }

        protected void LocalizeForm()
        {
            Title = I18n.Tr("Margins properties");

            m_addPointBtn.ToolTip = I18n.Tr("Add a new offset point (W)");
            m_editPointBtn.ToolTip = I18n.Tr("Select an offset point") + " (E)";
            m_removePointBtn.ToolTip = I18n.Tr("Remove an offset point (R)");
            m_flipBtn.ToolTip = I18n.Tr("Flip the offset on the other side (T)");
            m_movePointBtn.ToolTip = I18n.Tr("Move a specific offset point") + " (Q)";
            m_smoothChk.Text = I18n.Tr("Smooth");
            m_smoothChk.ToolTip = I18n.Tr("Smooth line interpolation") + " (Y)";
            m_okBtn.ToolTip = I18n.Tr("You can use right click or space to accept");

        }

        protected override void MapEvents()
        {
            MapKey(Keys.W, () => { m_addPointBtn.PerformClick(); });
            MapKey(Keys.E, () => { m_editPointBtn.PerformClick(); });
            MapKey(Keys.R, () => { m_removePointBtn.PerformClick(); });
            MapKey(Keys.T, () => { m_flipBtn.PerformClick(); });
            MapKey(Keys.Q, () => { m_movePointBtn.PerformClick(); });
            MapKey(Keys.Y, () => { m_smoothChk.Checked = !m_smoothChk.Checked; });
            MapKey(Keys.Space, () => { m_okBtn.PerformClick(); });
            MapKey(Keys.Enter, () => { m_okBtn.PerformClick(); });
            MapMouseButton(MouseButtons.Alternate, () => { m_okBtn.PerformClick(); });
        }

        /// <summary>
        /// Mutates m_node directly; there is no copy to roll back to. With nothing selected and
        /// differing offsets, the stepper value is not written, so offsets such as 1 and 3 keep
        /// their values.
        /// </summary>
        private void WriteBack()
        {
            m_node.Smooth = m_smoothChk.Checked.Value;
            double offset = (double)m_offsetDistanceUpDown.Value;
            if(m_selectedPoint == null)
            {//no selected point, go everywhere
                if (m_uniformOffset)
                {
                    foreach (var item in m_node.OffsetPoints)
                    {
                        item.Offset = offset;
                    }
                }
            }
            else
            {
                m_selectedPoint.Offset = offset;
            }


        }

        void OnOkClicked(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Ok;
            Close();
        }

        void OnUpdate(object sender, EventArgs evt)
        {
            // A stepper change with nothing selected and differing offsets switches to uniform
            // mode, so the new value overwrites every point. For example, offsets 1 and 3 with the
            // stepper set to 2 both become 2. A checkbox change never does this.
            if(sender == m_offsetDistanceUpDown && !m_uniformOffset && m_selectedPoint == null)
            {
                m_uniformOffset = true;
            }
            Preview();
        }

        void Preview()
        {
            WriteBack();
            if (m_originalCurve != null)
            {
                // The resulting margin curve is drawn through DynamicDraw alongside the markers
                // added below.
                DynamicDraw.CurveToDraw = m_node.CreateGeometry(m_originalCurve);


                // Shifts each offset label by (1, 1, 0) in world units from the margin end so it
                // does not sit on the marker.
                var paddingVec = new Vector3d();
                paddingVec.X = 1;
                paddingVec.Y = 1;
                var marginColor = NodeSettings.MarginColor;
                DynamicDraw.DrawFunc =
                    (e) =>
                    {
                        //draw line from center to margin
                        foreach (var offsetPt in m_node.OffsetPoints)
                        {

                            // For each point: its parameter on the curve, the curve point there,
                            // and the unit offset direction on the side set by Flip, scaled by the
                            // point's offset.
                            double param = offsetPt.GetParam(m_originalCurve);
                            Point3d originPt = m_originalCurve.PointAt(param);
                            Vector3d marginVec = MathHelper.GetOffsetVector(m_originalCurve, param, m_node.Flip) * offsetPt.Offset;

                            e.Display.DrawPoint(originPt, PointStyle.ControlPoint, 2, marginColor);
                            e.Display.DrawPoint(originPt + marginVec, PointStyle.ControlPoint, 2, marginColor);




                            // The label shows the offset with two decimals, for example 1.5 as
                            // "1.50", at a text size scaled for the screen.
                            e.Display.Draw2dText(offsetPt.Offset.ToString("F2"), System.Drawing.Color.White, originPt + marginVec + paddingVec, false, Utility.ScalePixels(16));
                            e.Display.DrawLine(originPt, originPt + marginVec, marginColor);

                        }
                        // The point currently edited by the stepper is marked with the preview
                        // color.
                        if (m_selectedPoint != null)
                        {
                            e.Display.DrawPoint(m_originalCurve.PointAt( m_selectedPoint.GetParam(m_originalCurve)), NodeSettings.PreviewColor);
                        }
                    };
                RhinoDoc.ActiveDoc.Views.Redraw();
            }
        }
        /// <summary>
        /// Projects pt onto the curve and returns the first offset point whose parameter is within
        /// 0.01 of the projected parameter. The tolerance is in parameter units, not distance. The
        /// result is null when projection fails or no point matches. isExtreme is set only when the
        /// match sits exactly at the curve domain's start or end.
        /// </summary>
        MarginNode.OffsetPoint SelectOffsetPoint(Point3d pt, out bool isExtreme)
        {
            isExtreme = false;
            if (m_originalCurve.ClosestPoint(pt, out double t))
            {
                for (int i = 0; i < m_node.OffsetPoints.Count; i++)
                {
                    var item = m_node.OffsetPoints[i];
                    double itemParam = item.GetParam(m_originalCurve);
                    if (RhinoMath.EpsilonEquals(itemParam, t, 0.01))
                    {

                        if (itemParam == m_originalCurve.Domain.Max || itemParam == m_originalCurve.Domain.Min)
                        {
                            isExtreme = true;
                        }
                        return item;
                    }
                }
            }
            return null;
        }

        void OnPointRemove(object sender, EventArgs e)
        {
            PatternNodePushButton((snd, evt) =>
            {
                Point3d pt;
                using (var gp = new GetPoint())
                {
                    gp.SetCommandPrompt(I18n.Tr("Please select the offset point to remove"));
                    // Constraining the pick to the curve and snapping to existing points keeps the
                    // pick within SelectOffsetPoint's tolerance.
                    gp.Constrain(m_originalCurve);

                    foreach (var item in m_node.OffsetPoints)
                    {
                        gp.AddSnapPoint(item.GetPoint3d(m_originalCurve));
                    }



                    if (gp.Get() != GetResult.Point)
                        return;

                    pt = gp.Point();
                }

                MarginNode.OffsetPoint ptToRemove = SelectOffsetPoint(pt, out bool isExtreme);
                // Points at the curve ends are never removed, and a pick that matches no point
                // does nothing.
                if (isExtreme || ptToRemove == null)
                    return;

                m_node.OffsetPoints.Remove(ptToRemove);

                // Uniformity is recomputed by comparing neighbours, so a single remaining point
                // counts as uniform. The selection is cleared because it may have been the removed
                // point.
                m_uniformOffset = true;
                for (int i = 1; i < m_node.OffsetPoints.Count; i++)
                {
                    if (m_node.OffsetPoints[i].Offset != m_node.OffsetPoints[i - 1].Offset)
                    {
                        m_uniformOffset = false;
                        break;
                    }
                }
                m_selectedPoint = null;
                Preview();
            });


        }
        void OnPointEdit(object sender, EventArgs e)
        {


            PatternNodePushButton((snd, evt) =>
            {
                Point3d pt;
                using (var gp = new GetPoint())
                {
                    gp.SetCommandPrompt(I18n.Tr("Please select the offset point to edit"));
                    gp.Constrain(m_originalCurve);

                    foreach (var item in m_node.OffsetPoints)
                    {
                        gp.AddSnapPoint(item.GetPoint3d(m_originalCurve));
                    }



                    if (gp.Get() != GetResult.Point)
                        return;

                    pt = gp.Point();
                }

                MarginNode.OffsetPoint selectedPt = SelectOffsetPoint(pt, out bool isExtreme);

                if (selectedPt == null)
                    return;

                // On a closed curve the start and end points share a location, so the pick cannot
                // tell them apart. The user chooses between list index 0 and the last index
                // instead.
                if (isExtreme && m_originalCurve.IsClosed)
                {
                    int endID = m_node.OffsetPoints.Count - 1;
                    var entries = new List<string>()
                    {
                        I18n.Tr("Start point") + " ("+m_node.OffsetPoints[0].Offset.ToString()+")",
                        I18n.Tr("End point") + " ("+ m_node.OffsetPoints[endID].Offset.ToString()+")"
                    };
                    // Null means the list box was cancelled, which leaves the selection unchanged.
                    var res = Rhino.UI.Dialogs.ShowListBox(I18n.Tr("Select point"), I18n.Tr("Choose which point to edit"), entries);
                    if (res == null)
                        return;
                    // Compares the chosen text with the end entry; any other choice takes the
                    // start point.
                    if (res.ToString() == entries[1])
                    {

                        selectedPt = m_node.OffsetPoints[endID];
                    }
                    else
                    {
                        selectedPt = m_node.OffsetPoints[0];
                    }

                }
                // Selecting a point loads its offset into the stepper, so later stepper changes
                // affect only this point until the selection is cleared.
                m_selectedPoint = selectedPt;
                m_offsetDistanceUpDown.Value = selectedPt.Offset;
                Preview();

            });
        }

        void OnPointAdding(object sender, EventArgs e)
        {
            PatternNodePushButton((snd, evt) =>
            {
                Point3d pt;
                using (var gp = new GetPoint())
                {
                    gp.SetCommandPrompt(I18n.Tr("Please select the position where to add the point"));
                    gp.Constrain(m_originalCurve);

                    if (gp.Get() != GetResult.Point)
                        return;


                    pt = gp.Point();
                }


                // The new point goes at the projected parameter with the current stepper value. It
                // becomes the selected point, and focus moves to the stepper so its offset can be
                // typed straight away.
                if (m_originalCurve.ClosestPoint(pt, out double t))
                {
                    double offset = (double)m_offsetDistanceUpDown.Value; ;
                    m_selectedPoint = m_node.AddOffsetPoint(t, offset, m_originalCurve);
                    m_offsetDistanceUpDown.Focus();

                }


                // Same neighbour comparison as in removal, since the added point's offset may
                // differ from the others.
                m_uniformOffset = true;
                for (int i = 1; i < m_node.OffsetPoints.Count; i++)
                {
                    if (m_node.OffsetPoints[i].Offset != m_node.OffsetPoints[i - 1].Offset)
                    {
                        m_uniformOffset = false;
                        break;
                    }
                }
                Preview();
            });
        }

        /// <summary>
        /// A two-click loop that repeats until GetPoint returns something other than a point. The
        /// first click chooses an existing offset point, and a curve-end point is rejected with a
        /// message. The second click sets that point's parameter to the projected position. The
        /// preview is refreshed after every successful projection.
        /// </summary>
        void OnPointMove(object s, EventArgs e)
        {
            PatternNodePushButton((snd, evt) =>
            {
                using (var gp = new GetPoint())
                {
                    gp.Constrain(m_originalCurve);
                    gp.SetCommandPrompt(I18n.Tr("Please select the point to move"));

                    //get the snap points
                    foreach (var item in m_node.OffsetPoints)
                    {
                        gp.AddSnapPoint(item.GetPoint3d(m_originalCurve));
                    }

                    MarginNode.OffsetPoint offsetPt = null;
                    //Get the new position for the previously selected offset
                    while (gp.Get() == GetResult.Point)
                    {
                        var pt = gp.Point();
                        if (m_originalCurve.ClosestPoint(pt, out double t))
                        {
                            if (offsetPt == null)
                            {
                                gp.SetCommandPrompt(I18n.Tr("Please select the point to move"));
                                offsetPt = SelectOffsetPoint(pt, out bool isExtreme);
                                if (isExtreme)
                                {
                                    RhinoApp.WriteLine(I18n.Tr("Cannot move extreme offset points"));
                                    offsetPt = null;
                                    continue;
                                }
                                if (offsetPt != null)
                                {
                                    // Once a point is chosen, its snap points are cleared so the
                                    // destination click is not pulled back onto existing points.
                                    gp.ClearSnapPoints();
                                    gp.Constrain(m_originalCurve);
                                }

                            }
                            else
                            {
                                gp.SetCommandPrompt(I18n.Tr("Please select where to move the point"));

                                offsetPt.SetParam(t, m_originalCurve);
                                offsetPt = null;
                                // After a move, snap points are rebuilt from the updated positions
                                // for the next selection click.
                                gp.ClearConstraints();//allow free points
                                gp.ClearSnapPoints();//remove previous point so we can move them
                                foreach (var item in m_node.OffsetPoints)
                                {
                                    gp.AddSnapPoint(item.GetPoint3d(m_originalCurve));
                                }
                            }
                            Preview();
                        }
                    }
                }
                // Redraws once more after the loop ends, including when it is left without any
                // pick.
                Preview();
            });
        }

        /// <summary>
        /// Builds five icon-only buttons of the shared size, plus the stepper, icon and checkbox
        /// row inside a group box, with OK aligned to the right below it.
        /// </summary>
        void InitializeComponent()
        {
            Title = "Margins properties";

            Padding = EtoUtils.DialogPadding;
            Resizable = false;

            //Pointselect button
            m_addPointBtn = new Button()
            {
                Text = "",
                ImagePosition = ButtonImagePosition.Overlay,
                Size = m_buttonSize,
                Image = UXUtils.GetEtoBitmap("ic_margin_point_add", false)
            };
            m_removePointBtn = new Button()
            {
                Text = "",
                ImagePosition = ButtonImagePosition.Overlay,
                Size = m_buttonSize,
                Image = UXUtils.GetEtoBitmap("ic_margin_point_remove", false)
            };
            m_editPointBtn = new Button()
            {
                Text = "",
                ImagePosition = ButtonImagePosition.Overlay,
                Size = m_buttonSize,
                Image = UXUtils.GetEtoBitmap("ic_margin_point_select", false)
            };
            m_movePointBtn = new Button()
            {
                Text = "",
                ImagePosition = ButtonImagePosition.Overlay,
                Size = m_buttonSize,
                Image = UXUtils.GetEtoBitmap("ic_margin_point_move", false)
            };
            m_flipBtn = new Button()
            {
                Text = "",
                ImagePosition = ButtonImagePosition.Overlay,
                Size = m_buttonSize,
                Image = UXUtils.GetEtoBitmap("ic_margin_switch_side", false)
            };

            m_offsetDistanceUpDown = EtoUtils.CreateNumericUpDown(2, 0.5);
            m_offsetDistanceUpDown.ID = "m_offsetDistanceUpDown";

            m_icon = new ImageView()
            {
                Style = "dflt-dlg-icon",
                Image = UXUtils.GetEtoBitmap("ic_margin_distance", false)
            };

            m_smoothChk = new CheckBox { Text = "Smooth" };
            m_groupBox = new GroupBox();
            m_groupBox.Padding = new Padding(0, EtoUtils.ControlSpacing, 0, 0);

            var groupLayout = new TableLayout();
            groupLayout.Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing);
            groupLayout.Rows.Add(TableLayout.Horizontal(k_spacing,
                    m_offsetDistanceUpDown,
                    m_icon,
                    m_smoothChk));
            groupLayout.Rows.Add(TableLayout.Horizontal(EtoUtils.ControlSpacing,
                m_addPointBtn,
                m_removePointBtn,
                m_editPointBtn,
                m_movePointBtn,
                m_flipBtn));
            m_groupBox.Content = groupLayout;


            m_okBtn = new Button { Text = "OK" };

            var tlo = new TableLayout();
            tlo.Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing);
            tlo.Rows.Add(m_groupBox);
            tlo.Rows.Add(TableLayout.Horizontal(null, m_okBtn));

            Content = tlo;
        }

        private GroupBox m_groupBox;
        private CustomEtoNumericStepper m_offsetDistanceUpDown;
        private Button m_addPointBtn;
        private Button m_removePointBtn;
        private Button m_editPointBtn;
        private Button m_movePointBtn;
        private Button m_flipBtn;
        private ImageView m_icon;
        private CheckBox m_smoothChk;
        private Button m_okBtn;
    }
}
