/*
 * Builds an indexed triangle mesh from loose triangles. Each face's corners are rounded and merged
 * with equal points already seen, using a 100×100×100 grid of per-cell vertex chains, and faces
 * are joined through shared edges. CIndexMaker owns the vertex, face and edge lists, and its Init
 * must run first to size the grid and reserve edge slot 0. Edges are referred to by signed
 * indexes, so two faces that wind a shared edge in opposite directions fill its two face slots.
 * FindFirstUnmarked and MarkFaces then flood connected faces into numbered shells across those
 * edges.
 */
using System.Collections.Generic;
using System.Windows.Media.Media3D;

namespace Axon
{
    /// <summary>
    /// Three-component direction; built from two vertices it is their coordinate difference,
    /// pointing from vertex2 to vertex1.
    /// </summary>
    class CVector
    {
        public void Init(double x, double y, double z)
        {
            m_Coords[0] = x;
            m_Coords[1] = y;
            m_Coords[2] = z;
        }
        private double[] m_Coords = new double[3];
        public CVector(double x, double y, double z)
        {
            Init(x, y, z);
        }

        public CVector(CVertex vertex1, CVertex vertex2)
        {
            Init(vertex1.m_Point[0] - vertex2.m_Point[0],
                  vertex1.m_Point[1] - vertex2.m_Point[1],
                  vertex1.m_Point[2] - vertex2.m_Point[2]);
        }

        public double this[int index]
        {
            get { return m_Coords[index]; }
            set { m_Coords[index] = value; }
        }

      /// <summary>
      /// Right-handed cross product: v1 = (1,0,0) and v2 = (0,1,0) give (0,0,1), and swapping the
      /// arguments flips the sign.
      /// </summary>
      public static CVector CrossProduct(CVector v1, CVector v2)
      {
         return new CVector(v1.m_Coords[1] * v2.m_Coords[2] - v1.m_Coords[2] * v2.m_Coords[1],
                       v1.m_Coords[2] * v2.m_Coords[0] - v1.m_Coords[0] * v2.m_Coords[2],
                       v1.m_Coords[0] * v2.m_Coords[1] - v1.m_Coords[1] * v2.m_Coords[0]);
      }

      /// <summary>
      /// A zero-length vector is left unchanged instead of dividing by zero.
      /// </summary>
      public void Normalize()
      {
         double dist = System.Math.Sqrt(m_Coords[0] * m_Coords[0] + m_Coords[1] * m_Coords[1] + m_Coords[2] * m_Coords[2]);
         if (dist > 0.0)
         {
            m_Coords[0] /= dist;
            m_Coords[1] /= dist;
            m_Coords[2] /= dist;
         }
      }

   }

    /// <summary>
    /// Axis-aligned box grown one point at a time, with m_Pt0 holding the per-axis minimum and
    /// m_Pt1 the maximum; both stay null until the first Expand.
    /// </summary>
    class CBounds3D
   {
      public CBounds3D() { m_Initiated = false; }
      bool m_Initiated;
      public CPoint3D m_Pt0;
      public CPoint3D m_Pt1;
      public void Expand(CPoint3D pt)
      {
         // The first point becomes both corners as copies, so later min/max updates leave the
         // caller's point untouched.
         if (!m_Initiated)
         {
            m_Pt0 = new CPoint3D(pt);
            m_Pt1 = new CPoint3D(pt);
            m_Initiated = true;
         }
         else
         {
            m_Pt0[0] = System.Math.Min(m_Pt0[0], pt[0]);
            m_Pt0[1] = System.Math.Min(m_Pt0[1], pt[1]);
            m_Pt0[2] = System.Math.Min(m_Pt0[2], pt[2]);

            m_Pt1[0] = System.Math.Max(m_Pt1[0], pt[0]);
            m_Pt1[1] = System.Math.Max(m_Pt1[1], pt[1]);
            m_Pt1[2] = System.Math.Max(m_Pt1[2], pt[2]);
         }
      }
   }

   /// <summary>
   /// Edge stored in the direction of the face that created it (m_Vertex0 to m_Vertex1). m_Face0 is
   /// that face and m_Face1 a face walking it the other way, -1 when absent. m_Next0 and m_Next1
   /// link to the next edge around m_Vertex0 and m_Vertex1; 0 ends a list, which works because edge
   /// slot 0 is a dummy.
   /// </summary>
   public class CEdge
   {
      public int m_Vertex0;
      public int m_Vertex1;
      public int m_Face0;
      public int m_Face1;
      public int m_Next0;
      public int m_Next1;
      /// <summary>
      /// An edge flagged -1 is not crossed when a shell is spread.
      /// </summary>
      public int m_Flag;

      public CEdge()
      {
         m_Vertex0 = m_Vertex1 = -1;
         m_Face0 = m_Face1 = -1;
         m_Next0 = m_Next1 = 0;
         m_Flag = 0;
      }
   }

   /// <summary>
   /// Triangle of three vertex indexes plus signed edge indexes for its sides v0→v1, v1→v2 and
   /// v2→v0; m_Flag stays 0 until MarkFaces writes the shell number into it.
   /// </summary>
   public class CFace
   {
      public int m_Flag;
      public int m_Index;
      public int m_Temp;
      public int m_Ishell;
      public int[] m_Verts = new int[3];
      public int[] m_Edge = new int[3];
      public CFace()
      {
         m_Edge[0] = 0;
         m_Edge[1] = 0;
         m_Edge[2] = 0;
         m_Flag = 0;
         m_Index = -1;
         m_Temp = -1;
      }
   };

    public class CPoint3D
    {
        private double[] m_Coords = new double[3];

        public CPoint3D()
        {
            m_Coords[0] = 0.0;
            m_Coords[1] = 0.0;
            m_Coords[2] = 0.0;
        }
        public  CPoint3D(double x, double y, double z)
        {
            m_Coords[0] = x;
            m_Coords[1] = y;
            m_Coords[2] = z;
        }

      public CPoint3D(Point3D point)
      {
         m_Coords[0] = point.X;
         m_Coords[1] = point.Y;
         m_Coords[2] = point.Z;
      }

      public CPoint3D(CPoint3D other)
      {
         m_Coords[0] = other.m_Coords[0];
         m_Coords[1] = other.m_Coords[1];
         m_Coords[2] = other.m_Coords[2];
      }

      public double this[int index]
        {
            get { return m_Coords[index]; }
            set { m_Coords[index] = value; }
        }

        /// <summary>
        /// Exact equality with no tolerance; RoundOff is what lets nearly equal corners of
        /// neighbouring facets compare equal here.
        /// </summary>
        static public bool operator == (CPoint3D one, CPoint3D two)
        {
            if ((one.m_Coords[0] == two.m_Coords[0]) &&
                (one.m_Coords[1] == two.m_Coords[1]) &&
                (one.m_Coords[2] == two.m_Coords[2]))
                return true;

            return false;
        }

        static public bool operator != (CPoint3D one, CPoint3D two)
        {
            if ((one.m_Coords[0] == two.m_Coords[0]) &&
                (one.m_Coords[1] == two.m_Coords[1]) &&
                (one.m_Coords[2] == two.m_Coords[2]))
                return false;

            return true;
        }

        public void RoundOff()
        {
            RoundValue(ref m_Coords[0]);
            RoundValue(ref m_Coords[1]);
            RoundValue(ref m_Coords[2]);
        }

        /// <summary>
        /// Rounds to a step that scales with the value's magnitude. dPow starts as log2|value|
        /// (natural log over ln 2), truncated toward zero, and the step is 1/(2^(20 - that) * 100).
        /// For 10.000000001: log2 is 3.32, truncated to 3, so the scale is 2^17*100 = 13107200; the
        /// product is 131072000.013, which rounds to 131072000 and gives exactly 10.
        /// </summary>
        private void RoundValue(ref double value)
        {
            // Magnitudes under 1e-8 become exactly 0, so near-zero values of either sign merge to
            // one coordinate.
            if (System.Math.Abs(value) < 0.00000001)
            {
                value = 0.0;
                return;
            }

            double dPow = (System.Math.Log(System.Math.Abs(value)) / 0.69314718056);
            dPow = System.Math.Pow(2.0, 20 - (int)dPow);
            dPow *= 100;
            value = System.Math.Floor((value * dPow) + 0.5) / dPow;
        }
    };

    /// <summary>
    /// Spatial hash of GridSize cells per axis (a million in all). Each cell holds the index of the
    /// first vertex in its chain, or -1 when empty; Init must run before Get so that m_Delta holds
    /// the cell size.
    /// </summary>
    public class CGrid
    {
        const int GridSize = 100;

        private int[,,] m_Grid = new int[GridSize, GridSize, GridSize];
        CPoint3D m_Pt0;
        CPoint3D m_Pt1;
        CPoint3D m_Delta = new CPoint3D();

        /// <summary>
        /// Keeps references to the caller's corner points rather than copies, so the widening below
        /// changes those objects too.
        /// </summary>
        public void Init(CPoint3D pnt0, CPoint3D pnt1)
        {
            for (int i = 0; i < GridSize; i++)
               for (int j = 0; j < GridSize; j++)
                  for (int k = 0; k < GridSize; k++)
                     m_Grid[i,j,k] = -1;

            m_Pt0 = pnt0;
            m_Pt1 = pnt1;

            // expand bounding box slightly
            for (int i = 0; i < 3; i++)
            {
               // Widens each side by one cell, e.g. a 0..100 range becomes -1..101 with cells of
               // 1.02, keeping edge points inside the array. A flat axis (a plate, a single facet)
               // is widened by 1 each side, so its cells have a size and hold the rounded points.
               double d = (m_Pt1[i] - m_Pt0[i]) / GridSize;
               if (d == 0.0)
                  d = 1.0;
               m_Pt0[i] -= d;
               m_Pt1[i] += d;
               // The cell size comes from the widened range: 102 / 100 = 1.02 in the example
               // above.
               m_Delta[i] = (m_Pt1[i] - m_Pt0[i]) / GridSize;
            }
        }
        public void Set(int ix, int iy, int iz, int idx)
        {
            m_Grid[ix, iy, iz] = idx;
        }
        /// <summary>
        /// Truncates the offset from the widened low corner divided by the cell size, e.g. x = 50
        /// in a -1..101 box gives 51 / 1.02 = 50. It returns the cell's chain head and the cell
        /// coordinates for a later Set; equal points always land in the same cell.
        /// </summary>
        public int Get(ref CPoint3D pt, out int ix, out int iy, out int iz)
        {
            // A point outside the box gives an index outside 0..99 and the array access throws.
            ix = (int)((pt[0] - m_Pt0[0]) / m_Delta[0]);
            iy = (int)((pt[1] - m_Pt0[1]) / m_Delta[1]);
            iz = (int)((pt[2] - m_Pt0[2]) / m_Delta[2]);
            return m_Grid[ix, iy, iz];
        }
    }

    /// <summary>
    /// m_Index is the next vertex in the same grid cell (-1 ends the chain); m_EdgeIndex is the
    /// first edge around this vertex (0 when there is none).
    /// </summary>
    public class CVertex
    {
        public CPoint3D m_Point;
        public int m_EdgeIndex;
        public int m_Flag;
        public int m_Index;
        public CVertex()
        {
            m_EdgeIndex = 0;
            m_Flag = 0;
            m_Index = -1;
        }
    }

    public class CIndexMaker
    {
        CGrid m_Grid = new CGrid();
        List<CVertex> m_VertexList = new List<CVertex>();
        List<CFace> m_FaceList = new List<CFace>();
        List<CEdge> m_EdgeList = new List<CEdge>();

        public CIndexMaker()
        {
            m_VertexList.Clear();
        }

        /// <summary>
        /// Must run once before ProcessFace, with bounds that contain every corner.
        /// </summary>
        public void Init(CPoint3D lowerBound, CPoint3D upperBound)
        {
            m_Grid.Init(lowerBound, upperBound);

            // init the edge list so that we never index the edge with 0
            // we us 1-base in an indexing scheme where negative indexes track the edge differently
            // then positive indexes. 0 does not work here.
            CEdge dummy = new CEdge();
            m_EdgeList.Add(dummy);
        }

        /// <summary>
        /// Walks the cell's chain through m_Index looking for an equal point and returns its index.
        /// Otherwise it pushes a new vertex onto the front of the chain: the vertex's m_Index takes
        /// the old head, and the cell points to the new vertex. The point object itself is stored.
        /// </summary>
        public int ProcessVertex(ref CPoint3D vertex)
        {
            int ix, iy, iz;
            bool found = false;
            CVertex newVertex = new CVertex();
            int head = m_Grid.Get(ref vertex, out ix, out iy, out iz);
            int index = head;
            while (index >= 0)
            {
                CVertex v = GetVertex(index);
                if (vertex == v.m_Point)
                {
                    found = true;
                    break;
                }
                index = v.m_Index;
            }
            if (!found)
            {
                newVertex.m_Point = vertex;
                newVertex.m_Index = head;
                index = AddVertex(newVertex);
                m_Grid.Set(ix, iy, iz, index);
            }
            return index;
        }

        CVertex GetVertex(int index)
        {
            return m_VertexList[index];
        }

        void SetVertex(CVertex vertex, int index)
        {
            m_VertexList[index] = vertex;
        }

        int AddVertex(CVertex vertex)
        {
            m_VertexList.Add(vertex);
            return m_VertexList.Count - 1;
        }

        int AddFace(CFace face)
        {
            m_FaceList.Add(face);
            return m_FaceList.Count - 1;
        }

        public CFace GetFace(int index)
        {
            return m_FaceList[index];
        }

        public int NumFaces()
        {
            return m_FaceList.Count;
        }
        void SetFace(CFace face, int index)
        {
            m_FaceList[index] = face;
        }

        // return the verts as a Point3D[3]
        public void GetVerts(int iFace, ref Point3D[] verts)
        {
            CFace face = m_FaceList[iFace];
            CVertex v0, v1, v2;
            v0 = GetVertex(face.m_Verts[0]);
            v1 = GetVertex(face.m_Verts[1]);
            v2 = GetVertex(face.m_Verts[2]);
            verts[0].X = v0.m_Point[0];
            verts[0].Y = v0.m_Point[1];
            verts[0].Z = v0.m_Point[2];
            verts[1].X = v1.m_Point[0];
            verts[1].Y = v1.m_Point[1];
            verts[1].Z = v1.m_Point[2];
            verts[2].X = v2.m_Point[0];
            verts[2].Y = v2.m_Point[1];
            verts[2].Z = v2.m_Point[2];
        }


      // for the indexed face and vertex (points) to be valid,
      // the winding order must be consistent. Otherwise, indexing cannot
      // duplicate vertices. If the Facet normal is pointing the wrong way,
      // there is a good chance that the winding order will be wrong. If the winding order
      // is wrong, the vertices will be seen as being completely unasssociate and will not be processed.
      public void ProcessFace(CPoint3D[] points)
      {
         if (points.Length != 3)
         {
            // the cube annoid file has a broken facet - this protects
            // us from crashing due to that. But the resulting file fails
            // when submitting the printer.
            return;
         }

         int[] index = new int[3];
         for (int i = 0; i < 3; i++)
         {
            CPoint3D pt = points[i];
            // Rounding before lookup lets corners that differ only in their lowest bits merge; it
            // modifies the caller's point objects.
            pt.RoundOff();
            index[i] = ProcessVertex(ref pt);
         }
         AddNewFace(index);
      }

      /// <summary>
      /// Registers the three sides, adds the face so its index is known, then records it on each
      /// edge. A positive index means the face walks the edge in its stored direction, so the face
      /// goes in m_Face0; a negative index means it walks backwards and goes in m_Face1. Two faces
      /// walking an edge the same way get the same positive index, and m_Face0 keeps only the later
      /// one.
      /// </summary>
      int AddNewFace(int[] verts)
      {
         CFace face = new CFace();
         for (int i = 0; i < 3; i++)
         {
            int nxt = (i + 1) % 3;
            face.m_Edge[i] = AddNewEdge(verts[i], verts[nxt]);
         }
         face.m_Verts[0] = verts[0];
         face.m_Verts[1] = verts[1];
         face.m_Verts[2] = verts[2];
         int iface = AddFace(face);
         for (int i = 0; i < 3; i++)
         {
            int iEdge = face.m_Edge[i];
            CEdge edge = GetEdge(iEdge);
            if (iEdge > 0)
            {
               edge.m_Face0 = iface;
            }
            else
            {
               edge.m_Face1 = iface;
            }
            SetEdge(edge, iEdge);
         }
         return iface;
      }

      /// <summary>
      /// Accepts signed indexes; an index past the end gives a fresh, unstored edge with both faces
      /// -1 and flag 0.
      /// </summary>
      CEdge GetEdge(int iEdge)
      {
         int edge = System.Math.Abs(iEdge);
         if (edge < m_EdgeList.Count)
         {
            return m_EdgeList[edge];
         }
         else
         {
            return new CEdge();
         }
      }

      void SetEdge(CEdge edge, int iEdge)
      {
         int edgeIndex = System.Math.Abs(iEdge);
         m_EdgeList[edgeIndex] = edge;
      }

      int GetEdgeFlag(int edgeIndex)
      {
         CEdge edge = GetEdge(edgeIndex);
         return edge.m_Flag;
      }

      /// <summary>
      /// Returns -1 when iface is not on the edge; otherwise it returns the other slot, which is -1
      /// for a single-face edge. With m_Face0 = 4 and m_Face1 = 7, iface 7 gives 4 and iface 4
      /// gives 7.
      /// </summary>
      int EdgeOtherFace(int iedge, int iface)
      {
         CEdge edge = GetEdge(iedge);

         if ((edge.m_Face0 != iface) && (edge.m_Face1 != iface))
         {
            return -1;
         }

         if (edge.m_Face0 != iface)
         {
            return edge.m_Face0;
         }
         else
         {
            return edge.m_Face1;
         }
      }

      // m_EdgeList.Count will be 1-based if initial edge
      int AddNewEdge(int iv0, int iv1)
      {
         // Finds or creates edge iv0→iv1 and returns a signed index. That is the stored index if
         // the edge runs iv0→iv1, its negation if it runs iv1→iv0, or the next free slot for a new
         // edge. Example: face (1,2,3) creates edge 1 as 1→2, and a later face asking for 2→1
         // finds it in vertex 2's list and gets -1.
         int[] verts = new int[2];
         int n, iEdge;
         bool found = false;
         CEdge edge = new CEdge();
         int index = m_EdgeList.Count;   // original code opps to call this edge 1, could be face "1" - definitely confusing. better to assume our edge(1-based) == -index (0-based)
         verts[0] = iv0;
         verts[1] = iv1;
         for (n = 0; n < 2; n++)
         {
            CVertex vert = GetVertex(verts[n]);
            iEdge = vert.m_EdgeIndex;
            while (iEdge != 0)
            {
               CEdge e = GetEdge(iEdge);
               if ((e.m_Vertex0 == iv1) && (e.m_Vertex1 == iv0))
               {
                  index = -iEdge;
                  found = true;
                  break;
               }
               if ((e.m_Vertex0 == iv0) && (e.m_Vertex1 == iv1))
               {
                  index = iEdge;
                  found = true;
                  break;
               }
               // Follows the link belonging to the vertex being walked: m_Next0 when it is the
               // edge's first vertex, m_Next1 otherwise.
               if (e.m_Vertex0 == verts[n])
               {
                  iEdge = e.m_Next0;
               }
               else
               {
                  iEdge = e.m_Next1;
               }
            }
            if (found)
            {
               break;
            }
            // The new edge goes onto the front of this vertex's list and keeps the old head as its
            // next link, so vertex lists only ever hold positive indexes.
            if (n == 0)
            {
               edge.m_Next0 = vert.m_EdgeIndex;
            }
            else
            {
               edge.m_Next1 = vert.m_EdgeIndex;
            }
            vert.m_EdgeIndex = index;
            SetVertex(vert, verts[n]);
         }
         // a duplicate edge is never added again
         if (!found)
         {
            edge.m_Vertex0 = iv0;
            edge.m_Vertex1 = iv1;
            m_EdgeList.Add(edge);
         }

         return index;
      }

      /// <summary>
      /// Returns the first face whose flag is still 0, or -1 once every face has a shell; calling
      /// it between MarkFaces calls yields one seed per shell.
      /// </summary>
      public int FindFirstUnmarked()
      {
         int iface;
         int nface = NumFaces();
         for (iface = 0; iface < nface; iface++)
         {
            CFace face = GetFace(iface);
            if (face.m_Flag == 0) return iface;
         }
         return -1;
      }

      /// <summary>
      /// Breadth-first flood from iStartFace that writes shell into every face reachable across
      /// shared edges. faceList holds one round's frontier, and only the entries appended in that
      /// round carry over; the loop ends when a round appends nothing. shell must not be 0, since a
      /// face marked 0 still reads as unmarked and keeps getting queued.
      /// </summary>
      public void MarkFaces(int iStartFace, int shell)
      {
         List<int> faceList = new List<int>();

         faceList.Add(iStartFace);
         while (faceList.Count > 0)
         {
            int size = faceList.Count;
            MarkFacesAndNeighbors(ref faceList, shell);
            int newSize = faceList.Count;
            List<int> newFaceList = new List<int>();
            newFaceList.Clear();
            for (int i = 0; i < (newSize - size); i++)
            {
               newFaceList.Add(faceList[i + size]);
            }
            faceList.Clear();
            for (int i = 0; i < newFaceList.Count; i++)
            {
               faceList.Add(newFaceList[i]);
            }
         }
      }

      void MarkFacesAndNeighbors(ref List<int> markedFaces, int shell)
      {
         // Only the entries present on entry are processed, so neighbours appended now wait for
         // the next round. A face queued twice is skipped the second time because it is already
         // marked, which is what ends the flood.
         int nMarkedFaces = markedFaces.Count;
         for (int i = 0; i < nMarkedFaces; i++)
         {
            int iFace = markedFaces[i];
            CFace face = GetFace(iFace);

            if (face.m_Flag == 0)
            {
               if (face.m_Flag == 0) face.m_Flag = shell;
               SetFace(face, iFace);
               for (int j = 0; j < 3; j++)
               {
                  int iedge = face.m_Edge[j];
                  if (GetEdgeFlag(iedge) != -1)
                  {
                     int other = EdgeOtherFace(iedge, iFace);
                     // -1 comes back for a border edge, so nothing is queued across it.
                     if (other != -1)
                     {
                        markedFaces.Add(other);
                     }
                  }
               }
            }
         }
      }
   }

}
