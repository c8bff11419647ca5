// Stand-in for the Mathd library (double precision vectors): only the two types FKChain.Link's fields use.
namespace Mathd
{
    public struct Vector3d
    {
        public double x, y, z;
    }

    public struct Quaterniond
    {
        public double x, y, z, w;
    }
}
