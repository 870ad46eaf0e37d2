/*
 * Collects the key strings for stored materials, parts, nesting results and report columns, plus
 * MaterialFields, which pairs material keys with display labels translated by Tr from
 * JalriMex.LicensingI18n. Each value is the literal key text. Because these are consts, the text
 * is copied into every site that uses them when that code is built, so changing a value changes
 * what every reader and writer uses.
 */
using System.Collections.Generic;
using static JalriMex.LicensingI18n;

namespace WelroNor
{
    public static class Strings
    {
        /// <summary>
        /// Root key of the material collection; the keys from MatCode to MatCostUnit name fields
        /// inside a material entry.
        /// </summary>
        internal const string MatRootKey = "Materials";
        internal const string MatCode = "code";
        internal const string MatName = "name";
        internal const string ShapeId = "shapeId";
        internal const string ShapeGuid = "shapeGuid";
        internal const string MatShape = "shape";
        internal const string MatCustomPath = "customPath";
        /// <summary>
        /// Width has two key texts, widthInMillimeters and width; only MatWidth has a label in
        /// MaterialFields.
        /// </summary>
        internal const string MatWidth = "widthInMillimeters";
        internal const string MatWidthOldKey = "width";
        internal const string MatWidthUnit = "widthUnit";

        /// <summary>
        /// Height follows the same pattern: MatHeightOldKey gets no label in MaterialFields.
        /// </summary>
        internal const string MatHeight = "heightInMillimeters";
        internal const string MatHeightOldKey = "height";
        internal const string MatHeightUnit = "heightUnit";
        internal const string MatAllowance = "matallowance";
        internal const string MatAllowUnit = "matallowUnit";
        internal const string MatWidthAllowance = "widthmatallowance";
        internal const string MatWidthAllowUnit = "widthmatallowUnit";
        internal const string MatHeightAllowance = "heightmatallowance";
        internal const string MatHeightAllowUnit = "heightmatallowUnit";
        internal const string MatDefaultPartAllowance = "defaultpartallowance";
        /// <summary>
        /// The key text is leatheradditionfactor, not what the constant's name suggests, and
        /// MaterialFields labels it Adjustment factor.
        /// </summary>
        internal const string MatLeatherAdjustmentFactor = "leatheradditionfactor";
        internal const string MatLeatherQualityGrade = "leatherquality";
        internal const string MatLeatArea = "leatherArea";
        internal const string MatLeatAreaUnit = "leatherAreaUnit";
        internal const string MatLeatCuttingType = "leatherCuttingType";
        internal const string MatLeatTrimmed = "leathertrimmed";
        internal const string MatSupplier = "supplier";
        /// <summary>
        /// Stands among the material field keys but is a separate root key, Categories, distinct
        /// from the per-material category field below it.
        /// </summary>
        internal const string CatRootKey = "Categories";
        internal const string MatCategory = "category";
        internal const string MatCost = "sheetCost";
        internal const string MatPerUnitCost = "perUnitCost";
        internal const string MatCostUnit = "costUnit";

        internal const string TemporaryFilesArgument = "temporary";

        /// <summary>
        /// Built once when the type initializes, so every Tr call runs then and the labels keep the
        /// language active at that moment. A duplicate key would make the Dictionary initializer
        /// throw and the type fail to load. Keys with no entry here, such as MatCustomPath, ShapeId
        /// and ShapeGuid, get no label.
        /// </summary>
        internal static readonly Dictionary<string, string> MaterialFields = new Dictionary<string, string>
        {
            {MatLeatherAdjustmentFactor, Tr("Adjustment factor")},
            {MatCategory, Tr("Category")},
            {MatCode, Tr("Code")},
            {MatCost, Tr("Cost per sheet")},
            {MatPerUnitCost, Tr("Cost per unit")},
            {MatCostUnit, Tr("Cost unit")},
            {MatLeatCuttingType, Tr("Cutting type")},
            {MatLeatTrimmed, Tr("Leather cut")},
            {MatHeight, Tr("Height")},
            {MatHeightAllowance, Tr("Height allowance")},
            {MatHeightAllowUnit, Tr("Height allowance unit")},
            {MatHeightUnit, Tr("Height unit")},
            {MatLeatArea, Tr("Leather area")},
            {MatLeatAreaUnit, Tr("Leather area unit")},
            {MatAllowance, Tr("Material allowance")},
            {MatAllowUnit, Tr("Material allowance unit")},
            {MatName, Tr("Name")},
            {MatDefaultPartAllowance, Tr("Part gap")},
            {MatLeatherQualityGrade, Tr("Quality grade")},
            {MatShape, Tr("Shape")},
            {MatSupplier, Tr("Supplier")},
            {MatWidth, Tr("Width")},
            {MatWidthUnit, Tr("Width unit")},
            {MatWidthAllowance, Tr("Width allowance")},
            {MatWidthAllowUnit, Tr("Width allowance unit")},
        };

        /// <summary>
        /// PartAllowanceLegacy's text is quantity, while PartQuantity's is quantityPerPair and
        /// PartAllowance's is allowance, so match these keys by value rather than by constant name.
        /// </summary>
        internal const string PartRootKey = "Parts";
        internal const string SampleSizeKey = "SampleSize";
        internal const string ModelDetailsKey = "ModelDetails";
        internal const string PartMaterials = "allowedCategories";
        internal const string PartAllowanceLegacy = "quantity";
        internal const string PartAllowance = "allowance";
        internal const string PartRotations = "rotations";
        internal const string PartInitRotation = "initRotation";
        internal const string PartMaterialWaste = "matwaste";
        internal const string PartQuantity = "quantityPerPair";
        internal const string PartScaleArea = "scaleArea";
        internal const string PartLeatherPolys = "leatherPolys";
        internal const string PartLeatherParall = "leatherParall";
        internal const string PartIsPrime = "isPrime";
        internal const string PartSize = "size";
        internal const string PartCustomFields = "customFields";

        /// <summary>
        /// Every NFP key and SecondCut use the nfp prefix, while SecondCutRatio and
        /// SecondCutUtilization use the ctx prefix of the context keys.
        /// </summary>
        internal const string NFPId = "nfpId";
        internal const string NFPPoints = "nfpPoints";
        internal const string NFPSheet = "nfpSheet";
        internal const string NFPChildren = "nfpChildren";
        internal const string NFPOffsetx = "nfpOffsetx";
        internal const string NFPOffsety = "nfpOffsety";
        internal const string NFPSource = "nfpSource";
        internal const string NFPRotation = "nfpRotation";
        internal const string NFPPositionX = "nfpPositionX";
        internal const string NFPPositionY = "nfpPositionY";
        internal const string NFPMirrored = "nfpMirrored";

        internal const string SecondCut = "nfpSecondCut";
        internal const string SecondCutRatio = "ctxSecondCutRatio";
        internal const string SecondCutUtilization = "ctxSecondCutUtilization";
        internal const string SVGPointX = "svgPointX";
        internal const string SVGPointY = "svgPointY";
        internal const string NestingRootKey = "Nesting";
        internal const string NestingContexts = "nestingContexts";
        internal const string DefaultCostingSize = "DefaultCostingSize";
        internal const string CostingSizeOverrides = "costingSizeOverrides";

        /// <summary>
        /// The context keys share the ctx prefix. ContextNestStyle's text is ctxIsOnRoll and
        /// ContextNestAreaCost's is ctxNestingAreaCost, so the constant names and key texts differ.
        /// </summary>
        internal const string ContextPolygons = "ctxPolygons";
        internal const string ContextSheets = "ctxSheets";
        internal const string ContextRenderingShapes = "ctxRenderingShapes";
        internal const string ContextUtilization = "ctxUtilization";
        internal const string ContextPlacedCount = "ctxPlacedCount";
        internal const string ContextNestAreaCost = "ctxNestingAreaCost";
        internal const string ContextNestStyle = "ctxIsOnRoll";
        internal const string ContextIdealRectangle = "ctxIdealRect";
        /// <summary>
        /// The four idealRect keys carry no ctx prefix, unlike ContextIdealRectangle.
        /// </summary>
        internal const string IdealRectX = "idealRectX";
        internal const string IdealRectY = "idealRectY";
        internal const string IdealRectWidth = "idealRectWidth";
        internal const string IdealRectHeight = "idealRectHeight";
        /// <summary>
        /// Each column key starts with column; ColumnPictureKey's text repeats that prefix as
        /// columncolumnpicture, so lookups must use the exact value.
        /// </summary>
        internal const string ColumnPictureKey = "columncolumnpicture";
        internal const string ColumnMaterialKey = "columnmaterial";
        internal const string ColumnSizeKey = "columnsize";
        internal const string ColumnBoxAreaKey = "columnbox";
        internal const string ColumnAllowanceKey = "columnallowance";
        internal const string ColumnMaterialAreaKey = "columnmatarea";
        internal const string ColumnQualityKey = "columnquality";
        internal const string ColumnWasteKey = "columnwaste";
        internal const string ColumnCopiesPerPairKey = "columncopiesperpair";
        internal const string ColumnPrimeNonPrimeKey = "columnprimenonprime";
        internal const string ColumnAdjustmentFactorKey = "columnadjfactor";
        internal const string ColumnNetPairAreaKey = "columnnetpairarea";
        internal const string ColumnPlacedPairsKey = "columnplacedpairs";
        internal const string ColumnYieldKey = "columnyield";
        internal const string ColumnEfficiencyKey = "columnefficiency";
        internal const string ColumnCostKey = "columncost";
    }
}
