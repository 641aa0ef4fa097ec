/*
 * Checks that MeshEtcher splits a mesh into a kept Result and an Excluded part by distance from
 * the open rim, and that Regain moves some excluded triangles back. Both tests build the same 10 x
 * 10 sheet of 200 triangles. They check that every triangle ends up in exactly one of the two
 * parts, both after etching and after regaining.
 */
using System;
using System.Collections.Generic;
using BrileDor.Geometry;
using BrileDor.Geometry.DataAccess;
using BrileDor.Geometry.MeshLib;
using BrileDor.MathLib;
using Xunit;

namespace BrileDor.Tests.Segmentation
{
    public class MeshEtcherTests
    {
        // A flat 10 x 10 sheet of unit squares, two triangles each; its rim is open.
        private static IMesh Sheet()
        {
            var mesh = MeshFactory.MakeMesh(new BoundingBox(), 0);
            for (int i = 0; i < 10; i++)
                for (int j = 0; j < 10; j++)
                {
                    // The local function captures the loop's i and j, so p(1, 1) is the far corner
                    // of square (i, j).
                    HVector p(int x, int y) => new HVector(i + x, j + y, 0);
                    mesh.AddTriangle(p(0, 0), p(1, 0), p(1, 1));
                    mesh.AddTriangle(p(0, 0), p(1, 1), p(0, 1));
                }
            mesh.Close();
            return mesh;
        }

        /// <summary>
        /// Distance from a point to the nearest of the four sheet edges; for the triangle
        /// (0,5),(1,5),(1,6) the center is (2/3, 16/3), giving 2/3.
        /// </summary>
        private static double RimDistance(HVector c) => Math.Min(Math.Min(c.X, 10 - c.X), Math.Min(c.Y, 10 - c.Y));

        [Fact]
        public void EtchRemovesTheRimBandAndRegainGivesPartBack()
        {
            var etcher = new MeshEtcher(Sheet());
            etcher.Etch(1);
            int kept = etcher.Result.NumOfTriangles, removed = etcher.Excluded.NumOfTriangles;
            // 200 is the sheet's full triangle count, so no triangle may be lost or duplicated.
            Assert.Equal(200, kept + removed);
            for (uint t = 0; t < removed; t++)
                Assert.True(RimDistance(etcher.Excluded.GetTriCenter(t)) < 1.5);
            for (uint t = 0; t < kept; t++)
                Assert.True(RimDistance(etcher.Result.GetTriCenter(t)) > 0.5);

            etcher.Regain(1);
            Assert.Equal(200, etcher.Result.NumOfTriangles + etcher.Excluded.NumOfTriangles);
            // Regain must return at least one triangle to Result, but not all 200.
            Assert.InRange(etcher.Result.NumOfTriangles, kept + 1, 199);
        }

        [Fact]
        public void EtchAlongAnOutlineStartsOnlyFromRimEdgesNearIt()
        {
            var etcher = new MeshEtcher(Sheet());
            // A line along the x = 0 edge, so only that side of the rim should seed the etch.
            var outline = new Polyline(new List<HVector> { new HVector(0, 0, 0), new HVector(0, 10, 0) }, 0);
            etcher.Etch(2, new List<IPolyline2> { outline });
            Assert.True(etcher.Excluded.NumOfTriangles > 0);
            for (uint t = 0; t < etcher.Excluded.NumOfTriangles; t++)
                Assert.True(etcher.Excluded.GetTriCenter(t).X < 2.5);
            Assert.Equal(200, etcher.Result.NumOfTriangles + etcher.Excluded.NumOfTriangles);
        }
    }
}
