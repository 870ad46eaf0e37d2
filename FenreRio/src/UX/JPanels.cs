/*
 * Maps each kind of Rhino panel the plug-in uses to a fixed GUID. It then looks up that panel's
 * instance for a given document through Rhino.UI.Panels.
 */
using System;
using System.Collections.Generic;

using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Commands;
using Rhino.UI;

namespace FenreRio.UX
{
    public static class JPanels
    {
        public const string PartPanelGuidStr = "297F5591-D361-4959-BCE5-5BBF4753A33C";
        public const string EntityFilterPanelGuidStr = "CC5D9010-914B-4DD0-BBDA-C7A941BE8465";
        public const string GradeTablePanelGuidStr = "8D572B2D-BE39-4D5A-BB2F-FBC61D8A6EE1";
        public const string PropertyPanelGuidStr = "C0FCD2D1-CF13-4F84-AC90-F27963BB4431";
        public const string ModelAnalyserPanelGuidStr = "F64ACCC0-C4C9-4D1C-940A-ECBE16D5BBFD";
        public const string BorderTemplatePanelGuidStr = "EF2A83EC-478B-4F7E-A370-3AEB33FA1EBD";

        public enum PanelType
        {
            Parts,
            Grade,
            EntityFilter,
            Properties,
            ModelAnalyser,
            BorderTemplate,
        }

        /// <summary>
        /// Every PanelType value has an entry, so the indexer in GetPanel finds a key for each enum
        /// value.
        /// </summary>
        public static Dictionary<PanelType, Guid> PanelGuids = new Dictionary<PanelType, Guid>
        {
            { PanelType.Parts, new Guid(PartPanelGuidStr) },
            { PanelType.EntityFilter, new Guid(EntityFilterPanelGuidStr) },
            { PanelType.Grade, new Guid(GradeTablePanelGuidStr) },
            { PanelType.Properties, new Guid(PropertyPanelGuidStr) },
            { PanelType.ModelAnalyser, new Guid(ModelAnalyserPanelGuidStr) },
            { PanelType.BorderTemplate, new Guid(BorderTemplatePanelGuidStr) },
        };

        /// <summary>
        /// Returns null when Rhino gives no panel for the document or the panel does not implement
        /// IPartPanel, so callers must check the result.
        /// </summary>
        public static IPartPanel GetPanel(PanelType panelType, RhinoDoc doc)
        {
            return Rhino.UI.Panels.GetPanel(PanelGuids[panelType], doc) as IPartPanel;
        }
    }
}
