/*
 * A screen-projected mesh vertex with depth; the quad sink takes four such vertices plus their
 * colours.
 */
namespace BrasaZo
{
    internal struct MeshProjectedVertex
    {
        internal float X;
        internal float Y;
        internal float Depth;
    }

    internal delegate void MeshQuadSink(MeshProjectedVertex v0, MeshProjectedVertex v1,
        MeshProjectedVertex v2, MeshProjectedVertex v3, MeshQuadColors colors);
}
