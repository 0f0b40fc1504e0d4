using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace BimPdfAddin
{
    public static partial class BimExporter
    {
        /// <summary>Builds the elements.json record of one element: its class from the
        /// category, its level from the levels table, and its metric quantities.</summary>
        private static BimElement BuildElement(Document doc, Element el, Category cat, Dictionary<long, (string id, string name)> lvlByRevitId)
        {
            var quantities = new ElementQuantities
            {
                Area = Quant(el, BuiltInParameter.HOST_AREA_COMPUTED, FT2_TO_M2, "m2"),
                Volume = Quant(el, BuiltInParameter.HOST_VOLUME_COMPUTED, FT3_TO_M3, "m3"),
                Length = Quant(el, BuiltInParameter.CURVE_ELEM_LENGTH, FT_TO_M, "m"),
                Perimeter = Quant(el, BuiltInParameter.HOST_PERIMETER_COMPUTED, FT_TO_M, "m"),
            };
            // An element with no level, or one whose level is not in the table, has no level keys.
            (string id, string name)? level = el.LevelId != null && lvlByRevitId.TryGetValue(el.LevelId.Value, out var l) ? l : null;

            return new BimElement
            {
                Id = el.Id.Value.ToString(),
                Class = CategoryMap.Classify(cat, out var hint),
                ClassHint = hint,
                Name = el.Name,
                Level = level?.id,
                LevelName = level?.name,
                Quantities = quantities.Any ? quantities : null,
            };
        }
    }
}
