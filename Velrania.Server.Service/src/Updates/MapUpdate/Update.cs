/*
 * Two enums whose members take integer values from zero in declaration order, so reordering
 * changes each name's number.
 */
using System.Net.Http;

using Raven.Abstractions.Data;
using Raven.Client;
using Raven.Json.Linq;

namespace Velrania.Server.Service.Updates.MapUpdate
{
    /// <summary>
    /// Point is the default value, zero.
    /// </summary>
    public enum MapItemType
    {
        Point,
        Line,
        Area
    }

    public enum MapItemCenterPosition
    {
        CentroidOfLargestPolygon,
        WeightedAverageOfCentroids,
        CenterOfBoundingBox,
        CenterOfBoundingBoxOfLargestPolygon,
        AverageOfVertices,
        AverageOfVerticesOfLargestPolygon
    }
}
