using IxdeTo;
using IxdeTo.Grade;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.FileIO;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenreRio;

static class SelectiveImport {

	public static void FillNodeList(
		IxdeTo.PatternNode node,
		ref List<IxdeTo.PatternNode> nodes,
		HashSet<IxdeTo.PatternNode> nodestToExclude = null) {

		// Ancestors of a dependant node are added before the node itself, so the list stays in
		// dependency order; duplicates and excluded nodes are skipped.
		if (node is not DependantNode depnode) {

			if (!nodes.Contains(node)
				&& (nodestToExclude == null || !nodestToExclude.Contains(node)))

				nodes.Add(node);

		}
		else {

			var ancestors = depnode.GatherAncestors();

			foreach (var ancnode in ancestors) {
				FillNodeList(ancnode, ref nodes, nodestToExclude);
			}

			if (!nodes.Contains(depnode)
				&& (nodestToExclude == null || !nodestToExclude.Contains(depnode)))

				nodes.Add(depnode);
		}
	}

	public static File3dm CleanImportFile(List<PatternNode> nodes,
										  GradeProcessor importProc,
										  File3dm importDoc) {

		var reassignedGuids = new Dictionary<Guid, Guid>();
		var updatedObjects = new List<File3dmObject>();

		foreach (var node in nodes) {

			// Multi-object nodes: reassign every object they hold
			if (node is MultiObjectNode multinode) {

				var guids = multinode.ObjectIdList;

				foreach (var guid in guids) {

					var importObj = importDoc.Objects.FindId(guid);

					// Objects whose ID is locked keep their ID and are not copied into the
					// returned file.
					if (importObj != null && importObj.IdIsLocked == false) {

						var oldId = importObj.Id;

						importObj.Id = System.Guid.NewGuid();

						// Make sure RTree ID is valid as well
						importObj.Attributes.ObjectId = importObj.Id;

						// Dictionary.Add throws if the same old ID appears twice, for example when
						// two nodes share an object.
						reassignedGuids.Add(oldId, importObj.Id); // to reassign node ID later	

						updatedObjects.Add(importObj);
					}

				}

				// Skip to next node as multi-object nodes do not need their own ID reassigned
				continue;
			}

			var importObj2 = importDoc.Objects.FindId(node.RhinoId);

			if (importObj2 != null && importObj2.IdIsLocked == false) {

				importObj2.Id = System.Guid.NewGuid();

				// Make sure RTree ID is valid as well
				importObj2.Attributes.ObjectId = importObj2.Id;

				reassignedGuids.Add(node.RhinoId, importObj2.Id); // to reassign node ID later

				updatedObjects.Add(importObj2);

				// A grade point's center is repointed at once to its new ID, matched by the old
				// ID.
				if (node is GradePointNode) {

					var center = importProc?.Centers.Find(c => c.PointId == node.RhinoId);

					if (center is not null) {

						center.ReassignPointId(importObj2.Id);

					}
				}
			}
		}

		// Need to update all center IDs for modified IDs as well
		// Some might not point to anything at this point
		if (importProc is not null) {
			foreach (var c in importProc.Centers) {
				if (reassignedGuids.ContainsKey(c.PointId)) {
					c.ReassignPointId(reassignedGuids[c.PointId]);
				}
			}
		}

		// Node IDs are remapped only after every object has its new ID.
		NodeRegistry.ReassignIds(nodes, updatedObjects, reassignedGuids);

		// A fresh file receives the source's linetypes, hatches, dimension styles and layers, so
		// the copied objects keep their attribute references, but only reassigned objects are
		// included.
		File3dm importFile3dm = new File3dm();

		foreach (Rhino.DocObjects.Linetype ltype in importDoc.AllLinetypes) {

			importFile3dm.AllLinetypes.Add(ltype);
		}

		foreach (Rhino.DocObjects.HatchPattern hatch in importDoc.AllHatchPatterns) {

			importFile3dm.AllHatchPatterns.Add(hatch);
		}

		foreach (Rhino.DocObjects.DimensionStyle dim in importDoc.AllDimStyles) {

			importFile3dm.AllDimStyles.Add(dim);
		}

		foreach (Rhino.DocObjects.Layer layer in importDoc.AllLayers) {

			importFile3dm.AllLayers.Add(layer);
		}

		foreach (File3dmObject importobject in updatedObjects) {
			importFile3dm.Objects.Add(importobject);
		}

		return importFile3dm;
	}
}
