// Stand-in for the Unity engine (UnityEngine.Rendering): a plain replacement written for the Birdheim example and tests.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum IndexFormat { UInt16, UInt32 }

    public struct SubMeshDescriptor
    {
        public int indexStart, indexCount, baseVertex, firstVertex, vertexCount;
        public MeshTopology topology;
        public Bounds bounds;
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            this.indexStart = indexStart; this.indexCount = indexCount; this.topology = topology;
            baseVertex = firstVertex = vertexCount = 0; bounds = default;
        }
    }
}
