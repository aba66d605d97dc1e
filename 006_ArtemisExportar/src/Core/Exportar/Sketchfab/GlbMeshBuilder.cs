using System.Collections.Generic;

namespace Artemis.Exportar.Sketchfab
{
    /// <summary>
    /// Acumulador de geometria por bucket de material. As posições e normais ficam em coordenadas
    /// GLB (metros, eixo Y-up, mão direita). Índices são uint32 — GLB suporta 32 bits nativamente.
    ///
    /// <para>
    /// <b>Dedup de vértices:</b> um tubo compartilha vértices com conexões e cotovelos adjacentes
    /// do mesmo bucket de material (mesma cor/textura/metálico). O capturador emite cada fragmento
    /// como polymesh independente, então sem dedup teríamos vértices duplicados nas juntas.
    /// <see cref="VertexDedupCache"/> reaproveita índices quando posição + normal já foram vistos,
    /// achatando o mosaico em mesh contínua por bucket.
    /// </para>
    /// </summary>
    internal class GlbMeshBuilder
    {
        /// <summary>
        /// Three floats per vertex. The vertex index is the offset divided by 3.
        /// </summary>
        public List<float> Positions = new List<float>();   // x,y,z
        /// <summary>
        /// Always the same length as Positions.
        /// </summary>
        public List<float> Normals   = new List<float>();   // nx,ny,nz
        /// <summary>
        /// Either empty, or two floats per vertex when TexturaCaminho is set.
        /// </summary>
        public List<float> UVs       = new List<float>();   // u,v — usado apenas quando material tem textura
        /// <summary>
        /// Three entries per triangle. Each one is a vertex index into Positions.
        /// </summary>
        public List<uint>  Indices   = new List<uint>();
        /// <summary>
        /// The _HashMaterial value that this builder is stored under in Meshes.
        /// </summary>
        public int CorKey;
        public byte R, G, B, A;
        public float Metallic;
        public float Roughness = 0.8f;
        public long ElementoId;                 // ElementId do elemento dono
        public string TexturaCaminho;           // caminho absoluto da PNG diffuse; null/empty = sem textura

        /// <summary>
        /// Hash → índice do vértice já inserido em <see cref="Positions"/>/<see cref="Normals"/>/<see cref="UVs"/>.
        /// Chave FNV-1a sobre posição + normal quantizadas a 1e-4m / 1/127 respectivamente. UV não entra
        /// na chave: vértices com mesma posição e normal são fundidos mesmo que os UVs difiram.
        /// </summary>
        public Dictionary<long, uint> VertexDedupCache = new Dictionary<long, uint>();
    }
}
