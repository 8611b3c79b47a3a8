using System;

/// <summary>
/// One STL facet: three vertices, the normal and the 2-byte attribute of binary STL.
/// </summary>
public class Triangle
{
    public struct XYZ
    {
        public float x;
        public float y;
        public float z;
    }

    public XYZ[] Vertices = new XYZ[3];
    public XYZ normal;
    public ushort attribute;

    public Triangle()
    {
    }

    /// <summary>
    /// Copies the vertices too, so the copy can be transformed without touching the original.
    /// </summary>
    public Triangle(Triangle triangle)
    {
        Array.Copy(triangle.Vertices, Vertices, 3);
        normal = triangle.normal;
        attribute = triangle.attribute;
    }

    /// <summary>
    /// The unit normal of the vertices taken counter-clockwise; zero for a degenerate facet.
    /// </summary>
    public XYZ find_normal()
    {
        float ax = Vertices[1].x - Vertices[0].x, ay = Vertices[1].y - Vertices[0].y, az = Vertices[1].z - Vertices[0].z;
        float bx = Vertices[2].x - Vertices[0].x, by = Vertices[2].y - Vertices[0].y, bz = Vertices[2].z - Vertices[0].z;
        XYZ n;
        n.x = ay * bz - az * by;
        n.y = az * bx - ax * bz;
        n.z = ax * by - ay * bx;
        float length = (float)Math.Sqrt(n.x * n.x + n.y * n.y + n.z * n.z);
        if (length > 0.0F)
        {
            n.x /= length;
            n.y /= length;
            n.z /= length;
        }
        return n;
    }
}
