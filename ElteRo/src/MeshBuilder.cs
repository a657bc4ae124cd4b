/*
 * Accumulates the triangle mesh data for one material in four in-memory binary streams and hands
 * them to GeometryBuffers. The streams hold positions as three floats, normals packed into two
 * signed bytes, the first UV set as two floats, and triangle indices as 32-bit ints.
 * ProcessPolymesh turns a Revit polymesh into vertices deduplicated by point and normal, and
 * ExtractDecal emits a fixed four-vertex quad. Both append to the same streams and advance the
 * shared vertexCount and faceCount, so indices written by later calls stay offset past earlier
 * vertices. WriteToBuffers copies whatever has been accumulated, so it belongs after the last
 * geometry call.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ElteRo
{
  class MeshBuilder
  {
    /// <summary>
    /// Each writer owns a growing MemoryStream. WriteToBuffers reads these streams back through
    /// GetBuffer, limited to the stream Length.
    /// </summary>
    private readonly BinaryWriter verticesBytes = new BinaryWriter(new MemoryStream());
    private readonly BinaryWriter normalsBytes = new BinaryWriter(new MemoryStream());
    private readonly BinaryWriter uvs0Bytes = new BinaryWriter(new MemoryStream());
    private readonly BinaryWriter facesBytes = new BinaryWriter(new MemoryStream());

    /// <summary>
    /// Total vertices written by earlier calls. It serves as the base offset for the indices that
    /// the next call writes.
    /// </summary>
    private int vertexCount;
    private int faceCount;

    internal MeshBuilder() { }

    private void AddVertex(XYZ point)
    {
      // Coordinates are narrowed from double to float, giving 12 bytes per vertex.
      verticesBytes.Write((float)point.X);
      verticesBytes.Write((float)point.Y);
      verticesBytes.Write((float)point.Z);
    }

    // loses precision
    // The range [-1, 1] is linearly converted to [-127, 127].
    // Values outside the [-1, 1] range are clamped to either 127 or -127.
    private static sbyte ToSnorm8(double x)
    {
      // Math.Round uses round-half-to-even, so 0.5 becomes 63.5 and then 64, while -3 is clamped
      // to -1 and gives -127.
      return (sbyte)Math.Round(Math.Min(Math.Max(x, -1), 1) * 127);
    }

    private void AddNormal(XYZ normal)
    {
      // The unit normal is stored as two angles scaled into [-1, 1]: aX is 1 for Z=1, 0 for Z=0
      // and -1 for Z=-1, and aY is the azimuth over pi. For example, (0,1,0) gives aX=0 and
      // aY=0.5, which encode as 0 and 64.
      double aX = (0.5 - Math.Acos(normal.Z) / Math.PI) * 2;
      double aY = Math.Atan2(normal.Y, normal.X) / Math.PI;

      normalsBytes.Write(ToSnorm8(aX));
      normalsBytes.Write(ToSnorm8(aY));
    }

    private void AddUv0(UV uv0)
    {
      // Only written when the polymesh has UVs, so this stream can hold fewer entries than the
      // vertex stream.
      uvs0Bytes.Write((float)uv0.U);
      uvs0Bytes.Write((float)uv0.V);
    }

    internal void ProcessPolymesh(Transform transform, UvTransform uvTransform, PolymeshTopology polymesh)
    {
      // transform mesh coordinates and texture coordinates
      var points = polymesh.GetPoints().Select(p => transform.OfPoint(p)).ToList();
      var uvs = polymesh.GetUVs().Select(uv => uvTransform.OfPoint(uv)).ToList();
      // Normals are renormalized after transforming because the transform may scale them, and the
      // angle encoding in AddNormal expects unit length.
      var normals = polymesh.GetNormals().Select(n => transform.OfVector(n).Normalize()).ToList();

      // Maps a (point index, facet index) pair to an index into normals, according to how the
      // polymesh distributes its normals.
      Func<int, int, int> getNormalIdx;
      switch (polymesh.DistributionOfNormals)
      {
        case DistributionOfNormals.AtEachPoint:
          getNormalIdx = (pointIdx, facetIdx) => pointIdx;
          break;
        case DistributionOfNormals.OnePerFace:
          // A single normal at index 0 serves every point.
          getNormalIdx = (pointIdx, facetIdx) => 0;
          break;
        case DistributionOfNormals.OnEachFacet:
          getNormalIdx = (pointIdx, facetIdx) => facetIdx;
          break;
        default:
          throw new Exception("Unrecognized DistributionOfNormals");
      }

      // Keyed by (point index, normal index), so a point shared by facets with different normals
      // becomes separate vertices. For example, with OnEachFacet, point 5 used by facets 0 and 1
      // yields keys (5,0) and (5,1). The values are local indices counted from 0, and the map is
      // per call, so no deduplication happens across polymeshes.
      var pointNormalToVertex = new Dictionary<Tuple<int, int>, int>();
      for (int facetIdx = 0; facetIdx < polymesh.NumberOfFacets; facetIdx++)
      {
        PolymeshFacet facet = polymesh.GetFacet(facetIdx);

        void vertex(int pointIdx)
        {
          int normalIdx = getNormalIdx(pointIdx, facetIdx);

          var key = new Tuple<int, int>(pointIdx, normalIdx);
          if (!pointNormalToVertex.ContainsKey(key))
          {
            AddVertex(points[pointIdx]);
            if (uvs.Count > 0)
            {
              // Assumes the UV list is indexed the same way as points.
              AddUv0(uvs[pointIdx]);
            }
            AddNormal(normals[normalIdx]);
            pointNormalToVertex.Add(key, pointNormalToVertex.Count);
          }
          // vertexCount stays unchanged until after the loop, so 100 earlier vertices plus local
          // index 3 gives index 103.
          facesBytes.Write(vertexCount + pointNormalToVertex[key]);
        };

        vertex(facet.V1);
        // if the transformation is a reflection, we need to reverse the ordering of the vertices of each face
        // to avoid making the mesh inside out.
        if (transform.HasReflection)
        {
          vertex(facet.V3);
          vertex(facet.V2);
        }
        else
        {
          vertex(facet.V2);
          vertex(facet.V3);
        }
      }
      // Advances the shared base so the next polymesh's indices start after these vertices.
      vertexCount += pointNormalToVertex.Count;
      faceCount += polymesh.NumberOfFacets;
    }

    // a decal is something overlaid the building mesh, for example wall trim, or a small item stuck on a wall
    internal void ExtractDecal(Transform transform, UvTransform uvTransform, PolymeshTopology polymesh)
    {
      // Projects a textured quad onto the plane of the polymesh's first triangle. It needs at
      // least three points and three UVs, and uses only the first three of each plus the first
      // normal.
      var points = polymesh.GetPoints().Select(p => transform.OfPoint(p)).ToList();
      var uvs = polymesh.GetUVs().Select(uv => uvTransform.OfPoint(uv)).ToList();
      var normals = polymesh.GetNormals().Select(n => transform.OfVector(n).Normalize()).ToList();

      XYZ P0 = points[0], P1 = points[1], P2 = points[2];
      UV UV0 = uvs[0], UV1 = uvs[1], UV2 = uvs[2];

      XYZ d10 = P1 - P0;
      XYZ d20 = P2 - P0;
      UV duv10 = UV1 - UV0;
      UV duv20 = UV2 - UV0;

      // Solves d10 = U*duv10.U + V*duv10.V and d20 = U*duv20.U + V*duv20.V for the world-space
      // directions of a unit step in u and in v. When the UV triangle is nearly degenerate (|det|
      // < 1e-5), the axis becomes zero and the quad collapses toward P0.
      double detU = duv10.U * duv20.V - duv20.U * duv10.V;
      XYZ U = Math.Abs(detU) < 0.00001 ? new XYZ(0, 0, 0) : (d10 * duv20.V - d20 * duv10.V) / detU;
      double detV = duv10.V * duv20.U - duv20.V * duv10.U;
      XYZ V = Math.Abs(detV) < 0.00001 ? new XYZ(0, 0, 0) : (d10 * duv20.U - d20 * duv10.U) / detV;

      // Maps a UV linearly to a world position and writes a complete vertex. Unlike
      // ProcessPolymesh, it bumps vertexCount immediately, so the returned index is already
      // absolute.
      int addVertex(UV uv)
      {
        XYZ normal = normals[0];

        // transform coords
        var P = P0 + (uv.U - UV0.U) * U + (uv.V - UV0.V) * V
            + 0.01 * normal; // Offset slightly in the normal direction
        AddVertex(P);
        AddUv0(uv);
        AddNormal(normal);
        // Post-increment returns this vertex's index, then reserves the next one.
        return vertexCount++;
      };

      void writeFace(int[] vIdxs)
      {
        foreach (int vIdx in vIdxs)
        {
          facesBytes.Write(vIdx);
        }
        faceCount++;
      };

      // The four corners of the unit UV square become two triangles, (0,1)-(0,0)-(1,0) and
      // (1,0)-(1,1)-(0,1).
      int p0 = addVertex(new UV(0, 1));
      int p1 = addVertex(new UV(0, 0));
      int p2 = addVertex(new UV(1, 0));
      int p3 = addVertex(new UV(1, 1));

      writeFace(new int[] { p0, p1, p2 });
      writeFace(new int[] { p2, p3, p0 });
    }

    internal void WriteToBuffers(int nodeId, int materialIdx, GeometryBuffers geometryBuffers)
    {
      geometryBuffers.WriteMeshProps(nodeId, materialIdx, faceCount, vertexCount);
      // GetBuffer returns the stream's whole backing array, which can be longer than the data,
      // hence the explicit Length.
      geometryBuffers.WriteVerticesBytes(((MemoryStream)verticesBytes.BaseStream).GetBuffer(), 0, (int)verticesBytes.BaseStream.Length);
      geometryBuffers.WriteNormalsBytes(((MemoryStream)normalsBytes.BaseStream).GetBuffer(), 0, (int)normalsBytes.BaseStream.Length);
      geometryBuffers.WriteUvs0Bytes(((MemoryStream)uvs0Bytes.BaseStream).GetBuffer(), 0, (int)uvs0Bytes.BaseStream.Length);
      geometryBuffers.WriteFacesBytes(((MemoryStream)facesBytes.BaseStream).GetBuffer(), 0, (int)facesBytes.BaseStream.Length);
    }
  }
}
