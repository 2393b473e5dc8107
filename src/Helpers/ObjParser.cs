using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace TorriBex.Helpers
{
    /// <summary>
    /// Wavefront OBJ/MTL reader shared by Model3DView and PatientDetailsView's 3D preview. It uses
    /// no WPF types; the views build their meshes from its sub-models.
    /// </summary>
    internal static class ObjParser
    {
        /// <summary>
        /// Reads a Wavefront OBJ file into one sub-model per material, each with its own compacted
        /// vertex, texture-coordinate and index lists. Returns null if any exception is thrown while
        /// reading or parsing, so callers must treat null as a failed load rather than an empty model.
        /// </summary>
        internal static List<ParsedSubModel>? ParseObjFile(string objPath)
        {
            try
            {
                var baseDir = Path.GetDirectoryName(objPath) ?? string.Empty;
                var verts = new List<Vec3>();
                var tcs = new List<Vec2>();
                string? mtlLib = null;
                // Faces that come before any usemtl line go into the "__default__" group. Empty groups
                // are dropped later, so this placeholder costs nothing when the file names a material
                // first.
                string currentMtl = "__default__";
                var groups = new Dictionary<string, List<(int v, int vt)>>();
                groups[currentMtl] = new List<(int v, int vt)>();

                foreach (var raw in File.ReadAllLines(objPath))
                {
                    var ln = raw.Trim();
                    if (ln.Length == 0 || ln[0] == '#') continue;
                    // Splitting on single spaces with RemoveEmptyEntries handles runs of spaces. Tabs
                    // are not split, so a tab-separated line has an unknown keyword and is skipped.
                    var parts = ln.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 0) continue;
                    switch (parts[0])
                    {
                        case "v":
                            // Numbers are parsed with the invariant culture, so "1.5" reads the same
                            // on a machine whose locale uses a comma decimal separator. A line with a
                            // coordinate that will not parse is dropped whole. This shifts the
                            // numbering of every later vertex.
                            if (parts.Length >= 4 && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var vx) &&
                                float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var vy) &&
                                float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var vz))
                                verts.Add(new Vec3(vx, vy, vz));
                            break;
                        case "vt":
                            if (parts.Length >= 3 && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var tu) &&
                                float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var tv))
                                tcs.Add(new Vec2(tu, 1f - tv));
                            break;
                        case "usemtl":
                            // A bare "usemtl" with no name falls back to the default group. Reusing a
                            // name that has already been seen appends to that group instead of
                            // starting a new one.
                            currentMtl = parts.Length >= 2 ? parts[1] : "__default__";
                            if (!groups.ContainsKey(currentMtl)) groups[currentMtl] = new List<(int, int)>();
                            break;
                        case "f":
                            var faceVerts = new List<(int v, int vt)>();
                            for (int i = 1; i < parts.Length; i++)
                            {
                                var indices = parts[i].Split('/');
                                // OBJ indices are 1-based, so each is shifted down by one. A texture
                                // index that is missing or unparsable stays -1, and a vertex index
                                // that cannot be parsed stays 0, which is the first vertex. Negative
                                // (relative) OBJ indices are not resolved and end up as out-of-range
                                // values.
                                int vi = 0, ti = -1;
                                if (indices.Length >= 1 && int.TryParse(indices[0], out var vidx)) vi = vidx - 1;
                                if (indices.Length >= 2 && int.TryParse(indices[1], out var tidx)) ti = tidx - 1;
                                faceVerts.Add((vi, ti));
                            }
                            // Only triangles and quads are kept. A face with any other corner count is
                            // silently dropped.
                            if (faceVerts.Count == 3)
                                groups[currentMtl].AddRange(faceVerts);
                            else if (faceVerts.Count == 4)
                            {
                                // A quad 0-1-2-3 is split along the 0-2 diagonal into triangles
                                // (0,1,2) and (0,2,3), which keeps the original winding order.
                                groups[currentMtl].Add(faceVerts[0]);
                                groups[currentMtl].Add(faceVerts[1]);
                                groups[currentMtl].Add(faceVerts[2]);
                                groups[currentMtl].Add(faceVerts[0]);
                                groups[currentMtl].Add(faceVerts[2]);
                                groups[currentMtl].Add(faceVerts[3]);
                            }
                            break;
                        case "mtllib":
                            // Only the last mtllib line counts, and only its first token is used, so a
                            // library file name containing spaces is cut short.
                            mtlLib = parts.Length >= 2 ? parts[1] : null;
                            break;
                    }
                }



                Dictionary<string, string>? mtlMap = null;
                if (mtlLib != null)
                {
                    // The material library path comes from file content, so it is joined to the model
                    // folder through SecurePathCombine rather than Path.Combine. A missing .mtl file
                    // is not an error; the sub-models just get no texture path.
                    var mtlPath = SecurityHelper.SecurePathCombine(baseDir, mtlLib);
                    if (File.Exists(mtlPath))
                        mtlMap = ParseMtlFile(mtlPath, baseDir);
                }

                var subModels = new List<ParsedSubModel>();
                foreach (var kvp in groups)
                {
                    if (kvp.Value.Count == 0) continue;
                    string texPath = mtlMap?.GetValueOrDefault(kvp.Key) ?? string.Empty;
                    // Each distinct (vertex, texcoord) pair becomes one output vertex. The same
                    // position used with two different UVs is therefore duplicated, because a mesh
                    // holds only one texture coordinate per vertex. For example, corners (4,7), (4,7)
                    // and (4,9) produce two output vertices and the indices 0, 0, 1.
                    var vertexMap = new Dictionary<(int, int), int>();
                    var outVerts = new List<Vec3>();
                    var outTcs = new List<Vec2>();
                    var outIdx = new List<int>();
                    foreach (var (vi, ti) in kvp.Value)
                    {
                        if (!vertexMap.TryGetValue((vi, ti), out var newIdx))
                        {
                            newIdx = outVerts.Count;
                            vertexMap[(vi, ti)] = newIdx;
                            // An index outside the parsed lists produces a zero vector or a (0,0)
                            // texture coordinate rather than throwing, so a malformed face collapses
                            // to the origin instead of aborting the load.
                            outVerts.Add(vi >= 0 && vi < verts.Count ? verts[vi] : default);
                            outTcs.Add(ti >= 0 && ti < tcs.Count ? tcs[ti] : new Vec2(0, 0));
                        }
                        outIdx.Add(newIdx);
                    }
                    subModels.Add(new ParsedSubModel { Verts = outVerts, TexCoords = outTcs, Indices = outIdx, TexturePath = texPath ?? string.Empty });
                }

                return subModels;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static Dictionary<string, string> ParseMtlFile(string mtlPath, string dir)
        {
            var mtlTextures = new Dictionary<string, string>();
            string currentMtl = null;
            foreach (string line in File.ReadAllLines(mtlPath))
            {
                string trimmed = line.Trim();
                // The material name is the rest of the line after "newmtl ". A repeated name keeps
                // any texture it already has.
                if (trimmed.StartsWith("newmtl "))
                {
                    currentMtl = trimmed.Substring(7).Trim();
                    if (!mtlTextures.ContainsKey(currentMtl))
                        mtlTextures[currentMtl] = null;
                }
                else if (trimmed.StartsWith("map_Kd") || trimmed.StartsWith("map_kd"))
                {
                    if (currentMtl != null)
                    {
                        // The second space-separated token is used as the file name, so paths
                        // containing spaces or option flags before the name are not read fully.
                        string[] parts = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length >= 2)
                        {
                            // The texture path is resolved against the MTL folder through
                            // SecurePathCombine and kept only if the file exists. Otherwise the
                            // material stays null and is drawn with the shaded colour.
                            string texPath = SecurityHelper.SecurePathCombine(dir, parts[1]);
                            if (File.Exists(texPath))
                                mtlTextures[currentMtl] = texPath;
                        }
                    }
                }
            }
            return mtlTextures;
        }
    }

    // ── Parsed data structures ──
    internal struct Vec3 { public float X, Y, Z; public Vec3(float x,float y,float z){X=x;Y=y;Z=z;} }
    internal struct Vec2 { public float X, Y; public Vec2(float x,float y){X=x;Y=y;} }

    internal class ParsedSubModel {
        /// <summary>
        /// Indices refer to positions in Verts; TexCoords is expected to line up with Verts one
        /// per vertex.
        /// </summary>
        public List<Vec3>   Verts     { get; set; } = new();
        public List<Vec2>   TexCoords { get; set; } = new();
        public List<int>    Indices   { get; set; } = new();
        public string       TexturePath { get; set; } = string.Empty;
    }
}
