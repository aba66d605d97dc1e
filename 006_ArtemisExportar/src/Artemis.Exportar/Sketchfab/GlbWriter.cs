/*
 * Converts a collection of GlbMeshBuilder meshes into one binary glTF 2.0 file on disk. Escrever
 * first drops meshes with no positions or indices. If the estimated size is over 150 MB, it calls
 * _ReduzirProgressivo, which runs _DedupMesh exactly and then at growing tolerances, rewriting
 * each builder's lists in place. For each mesh, optional texture bytes, positions, normals, UVs
 * and indices are appended to one in-memory BIN stream, each block 4-byte aligned by _Pad4, with
 * matching bufferViews, accessors, a material, a mesh and a node. The glTF JSON is built as nested
 * dictionaries and arrays, serialized by MiniJson, space-padded and written after a 12-byte header
 * followed by the BIN chunk.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Artemis.Exportar.Sketchfab
{
    /// <summary>
    /// Escreve GLB (glTF 2.0 binário) a partir dos buffers de GlbMeshBuilder.
    /// Formato: header 12 bytes + JSON chunk + BIN chunk.
    /// </summary>
    internal static class GlbWriter
    {
        // Constantes glTF
        const int GLTF_ARRAY_BUFFER         = 34962; // VBO — vértices/normals
        const int GLTF_ELEMENT_ARRAY_BUFFER = 34963; // IBO — índices
        /// <summary>
        /// Accessor componentType codes defined by glTF for unsigned short, unsigned int and float.
        /// </summary>
        const int GLTF_CT_UINT16            = 5123;
        const int GLTF_CT_UINT32            = 5125;
        const int GLTF_CT_FLOAT             = 5126;

        /// <summary>
        /// Gera o arquivo GLB. Aplica, se preciso, dedup exato + quantização progressiva para caber no orçamento do user.
        /// </summary>
        public static void Escrever(string caminhoGlb, ICollection<GlbMeshBuilder> meshesIn, Action<string> onLog)
        {
            // A null callback becomes a no-op, so later onLog calls need no null checks.
            if (onLog == null) onLog = s => { };

            // Filtra meshes vazias (sem geometria)
            var meshes = meshesIn.Where(m => m.Positions.Count > 0 && m.Indices.Count > 0).ToList();
            // Thrown before any file is opened, so no output file is created when every mesh is
            // filtered out.
            if (meshes.Count == 0)
                throw new InvalidOperationException("Nenhuma geometria foi coletada — nada a exportar.");

            // Orçamento efetivo para compactar antes de gravar (acima disso, tenta dedup + quantização progressiva).
            const long LIMITE_GLB_BYTES = 150L * 1024L * 1024L; // 150 MB
            // The estimate counts only positions and indices. Reduction mutates the builders in
            // meshesIn, because the filtered list holds the same references, so callers see the
            // deduplicated geometry afterwards.
            if (_EstimarBytes(meshes) > LIMITE_GLB_BYTES) _ReduzirProgressivo(meshes, LIMITE_GLB_BYTES, onLog);

            // The single BIN blob. Every bufferView points at buffer 0, and each byteOffset is
            // this stream's position when that block started.
            var bin = new MemoryStream();

            // Buffer views e accessors — montados sobre o blob BIN
            var bufferViews  = new List<Dictionary<string, object>>();
            var accessors    = new List<Dictionary<string, object>>();
            var nodesJson    = new List<Dictionary<string, object>>();
            var meshesJson   = new List<Dictionary<string, object>>();
            var materialsJson= new List<Dictionary<string, object>>();

            // Texturas/imagens/samplers (só usados se algum mesh tem textura)
            var imagesJson   = new List<Dictionary<string, object>>();
            var samplersJson = new List<Dictionary<string, object>>();
            var texturesJson = new List<Dictionary<string, object>>();
            // Maps a texture path, case-insensitively, to its image index, so a file used by
            // several meshes is embedded once.
            var imagensPorCaminho = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // A value of -1 means no sampler exists yet; _AdicionarTextura sets it through ref on
            // the first texture it accepts.
            int samplerIdx = -1;

            // Kept equal to meshesJson.Count, because exactly one mesh and one node are added per
            // loop pass, so node i refers to mesh i.
            int meshIdx = 0;

            foreach (var m in meshes)
            {
                // ── Material (com textura se houver) ────────────────────────
                int texIdx = -1;
                // The texture is added before the material so its index can go into the material.
                // A result of -1 (missing or unreadable file) yields an untextured material and
                // suppresses UVs below.
                if (!string.IsNullOrEmpty(m.TexturaCaminho))
                    texIdx = _AdicionarTextura(m.TexturaCaminho, bin, bufferViews, imagesJson, samplersJson, texturesJson, imagensPorCaminho, ref samplerIdx);

                // Each mesh gets its own material, even when colors repeat.
                int matIdx = materialsJson.Count;
                materialsJson.Add(_BuildMaterial(m.R, m.G, m.B, m.A, m.Metallic, m.Roughness, texIdx));

                // ── Positions ────────────────────────────────────────────────
                _Pad4(bin);
                // The offset is taken after padding, because glTF requires accessor data to be
                // aligned to its component size.
                int posOffset = (int)bin.Position;
                // Starting at the extreme values lets the first vertex set both bounds; glTF
                // requires min and max on POSITION accessors. For example, (1,2,3) and (-1,5,0)
                // give a min of (-1,2,0) and a max of (1,5,3).
                float pMinX=float.MaxValue,pMinY=float.MaxValue,pMinZ=float.MaxValue;
                float pMaxX=float.MinValue,pMaxY=float.MinValue,pMaxZ=float.MinValue;
                // leaveOpen keeps bin usable after the writer is disposed; disposing only flushes
                // the floats into the stream.
                using (var bw = new BinaryWriter(bin, Encoding.UTF8, leaveOpen: true))
                {
                    for (int i = 0; i < m.Positions.Count; i += 3)
                    {
                        float x=m.Positions[i], y=m.Positions[i+1], z=m.Positions[i+2];
                        bw.Write(x); bw.Write(y); bw.Write(z);
                        if(x<pMinX)pMinX=x; if(x>pMaxX)pMaxX=x;
                        if(y<pMinY)pMinY=y; if(y>pMaxY)pMaxY=y;
                        if(z<pMinZ)pMinZ=z; if(z>pMaxZ)pMaxZ=z;
                    }
                }
                // Three floats of 4 bytes each per vertex, so 1000 vertices give 12000 bytes.
                int posByteLen = (int)bin.Position - posOffset;
                int posCount   = m.Positions.Count / 3;

                int posBVIdx = bufferViews.Count;
                bufferViews.Add(new Dictionary<string, object>
                {
                    { "buffer",     0 },
                    { "byteOffset", posOffset },
                    { "byteLength", posByteLen },
                    { "target",     GLTF_ARRAY_BUFFER }
                });
                int posAccIdx = accessors.Count;
                accessors.Add(new Dictionary<string, object>
                {
                    { "bufferView",    posBVIdx },
                    { "componentType", GLTF_CT_FLOAT },
                    { "count",         posCount },
                    { "type",          "VEC3" },
                    { "min",           new object[] { pMinX, pMinY, pMinZ } },
                    { "max",           new object[] { pMaxX, pMaxY, pMaxZ } }
                });

                // ── Normals ──────────────────────────────────────────────────
                int normAccIdx = -1;
                // Normals are written only when there is exactly one triple per vertex; otherwise
                // the NORMAL attribute is left out.
                if (m.Normals != null && m.Normals.Count == m.Positions.Count)
                {
                    _Pad4(bin);
                    int normOffset = (int)bin.Position;
                    using (var bw = new BinaryWriter(bin, Encoding.UTF8, leaveOpen: true))
                    {
                        for (int i = 0; i < m.Normals.Count; i += 3)
                        {
                            bw.Write(m.Normals[i]);
                            bw.Write(m.Normals[i+1]);
                            bw.Write(m.Normals[i+2]);
                        }
                    }
                    int normByteLen = (int)bin.Position - normOffset;
                    int normCount   = m.Normals.Count / 3;

                    int normBVIdx = bufferViews.Count;
                    bufferViews.Add(new Dictionary<string, object>
                    {
                        { "buffer",     0 },
                        { "byteOffset", normOffset },
                        { "byteLength", normByteLen },
                        { "target",     GLTF_ARRAY_BUFFER }
                    });
                    normAccIdx = accessors.Count;
                    accessors.Add(new Dictionary<string, object>
                    {
                        { "bufferView",    normBVIdx },
                        { "componentType", GLTF_CT_FLOAT },
                        { "count",         normCount },
                        { "type",          "VEC3" }
                    });
                }

                // ── TEXCOORD_0 (UVs) — só se o mesh tem textura E coletamos UVs ──
                int uvAccIdx = -1;
                int vertexCount = m.Positions.Count / 3;
                // UVs need both an accepted texture and exactly two floats per vertex; a texture
                // without matching UVs is still referenced by the material.
                if (texIdx >= 0 && m.UVs != null && m.UVs.Count == vertexCount * 2)
                {
                    _Pad4(bin);
                    int uvOffset = (int)bin.Position;
                    using (var bw = new BinaryWriter(bin, Encoding.UTF8, leaveOpen: true))
                    {
                        for (int i = 0; i < m.UVs.Count; i += 2)
                        {
                            bw.Write(m.UVs[i]);
                            // glTF tem origem UV em top-left; OpenGL/Revit usa bottom-left
                            bw.Write(1.0f - m.UVs[i+1]);
                        }
                    }
                    int uvByteLen = (int)bin.Position - uvOffset;

                    int uvBVIdx = bufferViews.Count;
                    bufferViews.Add(new Dictionary<string, object>
                    {
                        { "buffer",     0 },
                        { "byteOffset", uvOffset },
                        { "byteLength", uvByteLen },
                        { "target",     GLTF_ARRAY_BUFFER }
                    });
                    uvAccIdx = accessors.Count;
                    accessors.Add(new Dictionary<string, object>
                    {
                        { "bufferView",    uvBVIdx },
                        { "componentType", GLTF_CT_FLOAT },
                        { "count",         vertexCount },
                        { "type",          "VEC2" }
                    });
                }

                // ── Indices ──────────────────────────────────────────────────
                _Pad4(bin);
                int idxOffset = (int)bin.Position;
                // More than 65535 vertices switches to 32-bit indices. For example, 70000 vertices
                // use UINT32 at 4 bytes per index, and 65535 vertices stay at UINT16.
                // _EstimarBytes applies the same threshold.
                bool use32    = posCount > 65535;
                int  idxCT    = use32 ? GLTF_CT_UINT32 : GLTF_CT_UINT16;

                using (var bw = new BinaryWriter(bin, Encoding.UTF8, leaveOpen: true))
                {
                    for (int i = 0; i < m.Indices.Count; i++)
                    {
                        // In 16-bit mode, each index is cast to ushort.
                        if (use32) bw.Write(m.Indices[i]);
                        else       bw.Write((ushort)m.Indices[i]);
                    }
                }
                // With UINT16 and an odd index count, the stream ends 2 bytes off alignment, which
                // the next _Pad4 corrects.
                int idxByteLen = (int)bin.Position - idxOffset;

                int idxBVIdx = bufferViews.Count;
                bufferViews.Add(new Dictionary<string, object>
                {
                    { "buffer",     0 },
                    { "byteOffset", idxOffset },
                    { "byteLength", idxByteLen },
                    { "target",     GLTF_ELEMENT_ARRAY_BUFFER }
                });
                int idxAccIdx = accessors.Count;
                accessors.Add(new Dictionary<string, object>
                {
                    { "bufferView",    idxBVIdx },
                    { "componentType", idxCT },
                    { "count",         m.Indices.Count },
                    { "type",          "SCALAR" }
                });

                // ── Mesh + Primitive + Node ──────────────────────────────────
                var attrs = new Dictionary<string, object>{{ "POSITION", posAccIdx }};
                // Optional attributes are added only when their accessor was written above.
                if (normAccIdx >= 0) attrs[ "NORMAL" ]     = normAccIdx;
                if (uvAccIdx   >= 0) attrs[ "TEXCOORD_0" ] = uvAccIdx;

                // Mode 4 is TRIANGLES, so every three indices form one face.
                var prim = new Dictionary<string, object>
                {
                    { "attributes",   attrs },
                    { "indices",      idxAccIdx },
                    { "material",     matIdx },
                    { "mode",         4 }  // TRIANGLES
                };
                meshesJson.Add(new Dictionary<string, object>
                {
                    { "primitives", new object[]{ prim } }
                });
                nodesJson.Add(new Dictionary<string, object>
                {
                    { "mesh", meshIdx }
                });
                meshIdx++;
            }

            // Final padding so the BIN chunk length is a multiple of 4, as GLB requires.
            _Pad4(bin);
            var binBytes = bin.ToArray();

            // ── Montar JSON do glTF ─────────────────────────────────────────
            var gltf = new Dictionary<string, object>
            {
                { "asset",   new Dictionary<string, object>{ { "version", "2.0" }, { "generator", "RaltaTix Sketchfab Exporter" } } },
                { "scene",   0 },
                { "scenes",  new object[]{ new Dictionary<string,object>{ { "nodes", Enumerable.Range(0, meshes.Count).Cast<object>().ToArray() } } } },
                { "nodes",   nodesJson.Cast<object>().ToArray() },
                { "meshes",  meshesJson.Cast<object>().ToArray() },
                { "materials", materialsJson.Cast<object>().ToArray() },
                { "accessors", accessors.Cast<object>().ToArray() },
                { "bufferViews", bufferViews.Cast<object>().ToArray() },
                { "buffers", new object[]{ new Dictionary<string,object>{ { "byteLength", binBytes.Length } } } }
            };

            // Adiciona images/samplers/textures só se houver pelo menos uma textura
            if (imagesJson.Count > 0)   gltf["images"]   = imagesJson.Cast<object>().ToArray();
            // Texture arrays are added only when non-empty, because glTF does not allow empty
            // top-level arrays.
            if (samplersJson.Count > 0) gltf["samplers"] = samplersJson.Cast<object>().ToArray();
            if (texturesJson.Count > 0) gltf["textures"] = texturesJson.Cast<object>().ToArray();

            // Keys are written in the dictionary's enumeration order, and numbers are written in
            // invariant culture.
            var json      = MiniJson.Serialize(gltf);
            var jsonBytes = Encoding.UTF8.GetBytes(json);
            // Padding needed to reach a multiple of 4. A length of 1001 gives (4-1)%4 = 3; a
            // length of 1000 gives (4-0)%4 = 0.
            int jPad      = (4 - (jsonBytes.Length % 4)) % 4;
            if (jPad > 0)
            {
                var padded = new byte[jsonBytes.Length + jPad];
                Buffer.BlockCopy(jsonBytes, 0, padded, 0, jsonBytes.Length);
                // The JSON chunk is padded with spaces, which GLB requires so the text stays valid
                // JSON.
                for (int i = jsonBytes.Length; i < padded.Length; i++) padded[i] = 0x20;
                jsonBytes = padded;
            }

            // ── Escrever GLB ────────────────────────────────────────────────
            int totalLen = 12 + 8 + jsonBytes.Length + 8 + binBytes.Length;

            // FileMode.Create overwrites an existing file. totalLen is 12 header bytes plus an
            // 8-byte length/type header per chunk plus both payloads.
            using (var fs = new FileStream(caminhoGlb, FileMode.Create, FileAccess.Write))
            using (var bw = new BinaryWriter(fs))
            {
                bw.Write(0x46546C67u); // "glTF"
                // Container version 2, followed by the total file length in bytes.
                bw.Write(2u);
                bw.Write((uint)totalLen);
                // Each chunk is its length, then its type tag, then its data; the lengths already
                // include padding.
                bw.Write((uint)jsonBytes.Length);
                bw.Write(0x4E4F534Au); // "JSON"
                bw.Write(jsonBytes);
                bw.Write((uint)binBytes.Length);
                bw.Write(0x004E4942u); // "BIN\0"
                bw.Write(binBytes);
            }

            // The count reported is of meshes actually written, after empty ones were dropped.
            onLog($"GLB gravado: {meshes.Count} mesh(es), {totalLen} bytes.");
        }

        /// <summary>
        /// Builds one glTF PBR material. Byte channels become 0–1 factors, so r = 128 becomes about
        /// 0.502. Metallic is clamped to 0–1 and roughness to 0.04–1, so roughness 0 becomes 0.04.
        /// </summary>
        static Dictionary<string, object> _BuildMaterial(
            byte r, byte g, byte b, byte a,
            float metallic = 0f, float roughness = 0.8f,
            int textureIdx = -1)
        {
            var rf = r / 255.0;
            var gf = g / 255.0;
            var bf = b / 255.0;
            var af = a / 255.0;
            var met = Math.Max(0.0, Math.Min(1.0, (double)metallic));
            var rou = Math.Max(0.04, Math.Min(1.0, (double)roughness));
            var pbr = new Dictionary<string, object>
            {
                { "metallicFactor",  met },
                { "roughnessFactor", rou }
            };
            if (textureIdx >= 0)
            {
                // Textura presente: usa baseColorTexture + factor branco (não tinge).
                pbr["baseColorTexture"] = new Dictionary<string, object>
                {
                    { "index",    textureIdx },
                    { "texCoord", 0 }
                };
                // Se o material foi detectado como "branco com PNG de padrão", preserva
                // o white factor; caso contrário mantém a cor como multiplicador sobre a textura.
                bool temPadraoBranco = (r >= 240 && g >= 240 && b >= 240);
                // For example, (250,245,255) counts as white and uses a 1,1,1 factor that leaves
                // the texture untinted; (200,245,255) keeps its color as a multiplier over the
                // texture. Alpha is kept in both cases.
                pbr["baseColorFactor"] = temPadraoBranco
                    ? new object[] { 1.0, 1.0, 1.0, af }
                    : new object[] { rf, gf, bf, af };
            }
            else
            {
                pbr["baseColorFactor"] = new object[] { rf, gf, bf, af };
            }
            // doubleSided is set so faces render from both sides whatever their winding.
            var mat = new Dictionary<string, object>
            {
                { "pbrMetallicRoughness", pbr },
                { "doubleSided", true }
            };
            // Any alpha byte of 254 or less gives af < 0.999 and BLEND mode; 255 gives 1.0 and
            // leaves the glTF default of opaque.
            if (af < 0.999)
                mat["alphaMode"] = "BLEND";
            return mat;
        }

        // ── Texturas: lê arquivo da disco e embute no BIN do GLB ────────────
        static int _AdicionarTextura(
            string caminho,
            MemoryStream bin,
            List<Dictionary<string, object>> bufferViews,
            List<Dictionary<string, object>> imagesJson,
            List<Dictionary<string, object>> samplersJson,
            List<Dictionary<string, object>> texturesJson,
            Dictionary<string, int> imagensPorCaminho,
            ref int samplerIdx)
        {
            // Any exception, such as a failed read, returns -1, so the mesh is exported without a
            // texture instead of aborting the export.
            try
            {
                // An empty path or a file missing on disk also means no texture.
                if (string.IsNullOrEmpty(caminho) || !File.Exists(caminho)) return -1;

                // Já usado? reaproveita a imagem
                if (!imagensPorCaminho.TryGetValue(caminho, out var imgIdx))
                {
                    // The file bytes are embedded unchanged; the MIME type comes from the
                    // extension, not the content.
                    var bytes = File.ReadAllBytes(caminho);
                    var mime  = _MimeTypeDoCaminho(caminho);

                    _Pad4(bin);
                    int texOffset = (int)bin.Position;
                    // The image is written at an aligned offset. Its bufferView has no target
                    // because it holds image data, not vertex or index data.
                    bin.Write(bytes, 0, bytes.Length);
                    int texLen = bytes.Length;

                    // BufferView pra esse asset
                    int texBVIdx = bufferViews.Count;
                    bufferViews.Add(new Dictionary<string, object>
                    {
                        { "buffer",     0 },
                        { "byteOffset", texOffset },
                        { "byteLength", texLen }
                    });

                    imgIdx = imagesJson.Count;
                    imagesJson.Add(new Dictionary<string, object>
                    {
                        { "bufferView", texBVIdx },
                        { "mimeType",   mime }
                    });
                    // Recording the index means later meshes with the same path reuse this image
                    // without writing its bytes again.
                    imagensPorCaminho[caminho] = imgIdx;
                }

                // Cria sampler global (uma vez) — linear com mipmap, repeat
                if (samplerIdx < 0)
                {
                    // Only one sampler is created (linear, mipmapped, repeat) and shared by every
                    // texture.
                    samplerIdx = samplersJson.Count;
                    samplersJson.Add(new Dictionary<string, object>
                    {
                        { "magFilter", 9729 }, // Gl.GL_LINEAR
                        { "minFilter", 9987 }, // Gl.GL_LINEAR_MIPMAP_LINEAR
                        { "wrapS",     10497 }, // Gl.GL_REPEAT
                        { "wrapT",     10497 }
                    });
                }
                // A new texture entry is created on every call, even when the image is reused;
                // each entry points at the shared image and sampler.
                int texIdx = texturesJson.Count;
                texturesJson.Add(new Dictionary<string, object>
                {
                    { "source",  imgIdx },
                    { "sampler", samplerIdx }
                });
                return texIdx;
            }
            catch { return -1; }
        }

        /// <summary>
        /// Any extension other than .jpg or .jpeg, including none, is labeled image/png.
        /// </summary>
        static string _MimeTypeDoCaminho(string caminho)
        {
            var ext = (Path.GetExtension(caminho) ?? "").ToLowerInvariant();
            switch (ext)
            {
                case ".png":  return "image/png";
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                default:      return "image/png"; // fallback
            }
        }

        /// <summary>
        /// Estimates size from positions and indices only. For example, 1000 vertices and 3000
        /// indices give 12000 + 6000 = 18000 bytes. A flat 4096 bytes is added once for the whole
        /// list; normals, UVs, textures and JSON are not counted.
        /// </summary>
        static long _EstimarBytes(List<GlbMeshBuilder> meshes)
        {
            long total = 0;
            foreach (var m in meshes)
            {
                int n = m.Positions.Count / 3;
                total += n * 12L;                              // positions float32
                // Uses the same 65535-vertex threshold as the index writer.
                total += m.Indices.Count * (n > 65535 ? 4L : 2L); // indices
            }
            return total + 4096;
        }

        /// <summary>
        /// Tenta reduzir o orçamento do GLB até caber. Ordem:
        /// 1) dedup de vértices exato (zero perda visual)
        /// 2) quantização progressiva 1; 5; 10; 25 mm (impacta detalhe fino em peças largas)
        /// </summary>
        static void _ReduzirProgressivo(List<GlbMeshBuilder> meshes, long limiteBytes, Action<string> onLog)
        {
            // Runs an exact pass first; if the estimate is still over the limit, it tries
            // tolerances in turn. Each pass works on the output of the previous one and stops at
            // the first that fits. If none fits, the 0.025 result is what gets written.
            long antes = _EstimarBytes(meshes);
            foreach (var m in meshes) _DedupMesh(m, 0.0);
            long depois = _EstimarBytes(meshes);
            // Integer division gives whole MB, so 157286400 bytes is logged as 150.
            onLog($"Dedup exato: ~{antes / (1024 * 1024)} MB -> ~{depois / (1024 * 1024)} MB");
            if (depois <= limiteBytes) return;

            foreach (double tol in new[] { 0.001, 0.005, 0.010, 0.025 })
            {
                foreach (var m in meshes) _DedupMesh(m, tol);
                depois = _EstimarBytes(meshes);
                // The tolerance is multiplied by 1000 for the mm label, so 0.005 is logged as 5mm.
                onLog($"Quantizado a {(tol * 1000).ToString("0.#", CultureInfo.InvariantCulture)}mm: ~{depois / (1024 * 1024)} MB");
                if (depois <= limiteBytes) return;
            }
        }

        /// <summary>
        /// Hash key for a vertex position as three integers, either grid cells or raw float bits.
        /// The hash XORs each component multiplied by a large constant.
        /// </summary>
        struct _Key3 : IEquatable<_Key3>
        {
            public int X, Y, Z;
            public bool Equals(_Key3 o) => X == o.X && Y == o.Y && Z == o.Z;
            public override bool Equals(object o) => o is _Key3 k && Equals(k);
            public override int GetHashCode() => X * 73856093 ^ Y * 19349663 ^ Z * 83492791;
        }

        /// <summary>
        /// Merges vertices that share a position key and also have identical normals and UVs, then
        /// rewrites the indices to the surviving vertices. The builder's Positions, Normals and UVs
        /// lists are replaced.
        /// </summary>
        static void _DedupMesh(GlbMeshBuilder m, double tolMeters)
        {
            int n = m.Positions.Count / 3;
            if (n == 0) return;
            // inv is grid cells per unit. At a tolerance of 0.005, inv is 200, so x = 1.2374
            // rounds 247.48 to key 247. In exact mode keys come from _Bits, so inv does not affect
            // them.
            double inv = tolMeters > 0 ? 1.0 / tolMeters : 1e6;
            var map = new Dictionary<_Key3, int>(n);
            var newPos = new List<float>(n * 3);
            var remap = new int[n];
            // Attributes are carried along only when their lengths match the vertex count;
            // otherwise they are left untouched.
            bool temN  = m.Normals != null && m.Normals.Count == n * 3;
            bool temUV = m.UVs != null && m.UVs.Count == n * 2;
            var newNorm = temN ? new List<float>(n * 3) : null;
            var newUV   = temUV ? new List<float>(n * 2) : null;
            for (int i = 0; i < n; i++)
            {
                float x = m.Positions[i * 3], y = m.Positions[i * 3 + 1], z = m.Positions[i * 3 + 2];
                var key = new _Key3
                {
                    X = tolMeters > 0 ? (int)Math.Round(x * inv) : _Bits(x),
                    Y = tolMeters > 0 ? (int)Math.Round(y * inv) : _Bits(y),
                    Z = tolMeters > 0 ? (int)Math.Round(z * inv) : _Bits(z),
                };
                // The map stores only the first new index for each key. A later vertex with the
                // same key is compared against that first vertex's normal and UV only.
                bool achou = map.TryGetValue(key, out int newIdx);
                bool novo = !achou;
                // A position match with a different normal or UV still creates a new vertex, so
                // hard edges and UV seams survive.
                if (!novo && temN)
                    for (int k = 0; k < 3; k++) if (newNorm[newIdx * 3 + k] != m.Normals[i * 3 + k]) novo = true;
                if (!novo && temUV)
                    for (int k = 0; k < 2; k++) if (newUV[newIdx * 2 + k] != m.UVs[i * 2 + k]) novo = true;
                if (novo)
                {
                    newIdx = newPos.Count / 3;
                    // A vertex added because of an attribute mismatch does not replace the key's
                    // entry in the map.
                    if (!achou) map[key] = newIdx;
                    if (temN) { newNorm.Add(m.Normals[i * 3]); newNorm.Add(m.Normals[i * 3 + 1]); newNorm.Add(m.Normals[i * 3 + 2]); }
                    if (temUV) { newUV.Add(m.UVs[i * 2]); newUV.Add(m.UVs[i * 2 + 1]); }
                    if (tolMeters > 0)
                    {
                        // Merged vertices take the grid position, so 247 / 200 becomes 1.235, not
                        // the original 1.2374.
                        newPos.Add((float)(key.X / inv));
                        newPos.Add((float)(key.Y / inv));
                        newPos.Add((float)(key.Z / inv));
                    }
                    else
                    {
                        // The exact pass keeps the original coordinates; the keys come from the
                        // raw float bits.
                        newPos.Add(x); newPos.Add(y); newPos.Add(z);
                    }
                }
                // remap takes each old vertex to its surviving index, whether reused or newly
                // added.
                remap[i] = newIdx;
            }
            for (int i = 0; i < m.Indices.Count; i++)
                m.Indices[i] = (uint)remap[(int)m.Indices[i]];
            m.Positions = newPos;
            // Normals e UVs acompanham os vértices mantidos.
            if (temN) m.Normals = newNorm;
            if (temUV) m.UVs = newUV;
        }

        /// <summary>
        /// Reinterprets the float's 4 bytes as an int. Exact keys therefore separate 0.0 from -0.0,
        /// while identical NaN bit patterns compare equal.
        /// </summary>
        private static int _Bits(float f) => BitConverter.ToInt32(BitConverter.GetBytes(f), 0);

        /// <summary>
        /// Appends zero bytes up to the next multiple of 4, measured from Position; at position 10,
        /// the remainder is 2, so 2 bytes are written and the stream ends at 12.
        /// </summary>
        static void _Pad4(MemoryStream ms)
        {
            long rem = ms.Position % 4;
            if (rem != 0)
            {
                long pad = 4 - rem;
                for (int i = 0; i < pad; i++) ms.WriteByte(0x00);
            }
        }
    }

    // ── JSON minimal — suficiente para cobrir o subset glTF ───────────────
    internal static class MiniJson
    {
        /// <summary>
        /// Recursively serializes strings, bools, integer types, floats, doubles, dictionaries and
        /// enumerables into compact JSON with no whitespace.
        /// </summary>
        public static string Serialize(object value)
        {
            var sb = new StringBuilder();
            _Write(sb, value);
            return sb.ToString();
        }

        static void _Write(StringBuilder sb, object v)
        {
            if (v == null) { sb.Append("null"); return; }

            // Strings are checked before IEnumerable; otherwise they would be written as arrays of
            // characters.
            if (v is string str)  { _WriteString(sb, str);  return; }
            if (v is bool b)      { sb.Append(b ? "true" : "false"); return; }
            if (v is int i)       { sb.Append(i.ToString(CultureInfo.InvariantCulture)); return; }
            if (v is long l)      { sb.Append(l.ToString(CultureInfo.InvariantCulture)); return; }
            if (v is uint ui)     { sb.Append(ui.ToString(CultureInfo.InvariantCulture)); return; }
            if (v is float f)     { _WriteFloat(sb, f);    return; }
            if (v is double d)    { _WriteDouble(sb, d);   return; }

            // Dictionaries are checked before IEnumerable because they are enumerable too and
            // would otherwise become arrays. Keys are written through ToString.
            if (v is IDictionary dict)
            {
                sb.Append('{');
                bool first = true;
                foreach (DictionaryEntry kv in dict)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    _WriteString(sb, kv.Key.ToString());
                    sb.Append(':');
                    _Write(sb, kv.Value);
                }
                sb.Append('}');
                return;
            }

            if (v is IEnumerable enumerable)
            {
                sb.Append('[');
                bool first = true;
                foreach (var item in enumerable)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    _Write(sb, item);
                }
                sb.Append(']');
                return;
            }

            // Any other type falls back to its invariant-culture string, written unquoted.
            sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture));
        }

        static void _WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (var c in s)
            {
                switch (c)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b");  break;
                    case '\f': sb.Append("\\f");  break;
                    case '\n': sb.Append("\\n");  break;
                    case '\r': sb.Append("\\r");  break;
                    case '\t': sb.Append("\\t");  break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("X4"));
                        else            sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        static void _WriteFloat(StringBuilder sb, float f)
        {
            // NaN and infinity become 0 because JSON has no literal for them.
            if (float.IsNaN(f) || float.IsInfinity(f)) { sb.Append("0"); return; }
            // The "R" format writes a value that parses back to the same float.
            sb.Append(f.ToString("R", CultureInfo.InvariantCulture));
        }

        static void _WriteDouble(StringBuilder sb, double d)
        {
            // Doubles get the same non-finite rule and round-trip format as floats.
            if (double.IsNaN(d) || double.IsInfinity(d)) { sb.Append("0"); return; }
            sb.Append(d.ToString("R", CultureInfo.InvariantCulture));
        }
    }
}
