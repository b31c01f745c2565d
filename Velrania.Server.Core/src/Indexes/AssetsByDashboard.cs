/*
 * Indexes assets whose container id marks a dashboard, so one dashboard's assets are found by that
 * id.
 */
using System;
using System.Linq;
using Raven.Abstractions;
using Raven.Abstractions.Indexing;
using Raven.Client.Indexes;

using Velrania.Server.Core.Assets;
using Velrania.Server.Core.Attributes;


namespace Velrania.Server.Indexes
{
    [IndexOrTransformDepricated(28)]
    public class AssetsByDashboard : AbstractIndexCreationTask<Asset>
    {
        public AssetsByDashboard()
        {
            this.Map = assets =>
                from a in assets
                where a.ContainerId != null && a.ContainerId.StartsWith("dashboard/")
                select new { ContainerId = a.ContainerId };

            Index(x => x.ContainerId, FieldIndexing.Default);
        }
    }
}
