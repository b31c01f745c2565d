/*
 * Builds a dependency graph of computing parts for the dashboard and acts as its root part. On
 * construction it creates input points for the global time context, time range and time unit, and
 * feeds the range and unit into a pass-through part. Each published table becomes a
 * GenericTableProvider keyed by table name. When a table arrives on the engine input point of the
 * same name, it is pushed back into the data provider. Selection points can be wired to provider
 * parameter inputs, and provider inputs left unconnected are reported as dashboard parameters.
 */
using ComponentArt.Win.DataVisualization.Common;
using ComponentArt.Win.DataVisualization.Data;
using ComponentArt.Win.DataVisualization;
using ComponentArt.Win.DataVisualization.Utils;
using Velrania.Data;
using Velrania.Functions;
using Velrania.Parts;
using Parts;
using System;
using System.Collections.Generic;

namespace Velrania.Runtime
{
	public class DashboardComputingEngine : ComputingPart
	{
		// ===================== Constructor and loading =========================================

		internal DashboardComputingEngine(DashboardDataProvider dataProvider)
		{
			DataProvider = dataProvider;
			Id = "_MainComputingPart_";
			CreateInitialContents();
			UsingAssembly(TypeExt.Assembly(typeof(ValuesByTimeUnit)));
		}
		public TimeContext GlobalTimeContext
		{
			// The provider's context, or a fresh TimeContext, is used only when the global point
			// does not exist. If the point exists but was never given a TimeContext, this returns
			// null.
			get 
			{
				if (this.GlobalContextCP == null)
				{
					if (DataProvider.TimeContext == null)
						return new TimeContext();
					return DataProvider.TimeContext;
				}
				else
					return this.GlobalContextCP.Value as TimeContext;
			}
		}

		#region overrides

		public override void Evaluate()
		{
			base.Evaluate();
		}

		#endregion:Overrides

		#region Dependency graph construction

		// Set the initial pile of points and parts made as part of evaluation engine setup.

		private void CreateInitialContents()
		{
			GlobalContextCP = GetOrCreateInputPoint("_GlobalTimeContext_");
			if (DataProvider.TimeContext != null)
				GlobalContextCP.Value = DataProvider.TimeContext;

			GlobalTimeRangeCP = GetOrCreateInputPoint("_GlobalTimeRange_");
			// The range covers almost the whole DateTime span, leaving 5 ticks at each end.
			GlobalTimeRangeCP.Value = new TimeRange(DateTime.MinValue.AddTicks(5), DateTime.MaxValue.AddTicks(-5));

			GlobalTimeUnitCP = GetOrCreateInputPoint("_GlobalTimeUnit_");
			GlobalTimeUnitCP.Value = TimeUnit.Default;

			// The two input names here must match the names used when the range and unit points
			// are connected below.
			GlobalTimeDataPart = new PassThroughPart(
				new string[] { "GlobalTimeRange", "GlobalTimeUnit" });
			GlobalTimeDataPart.Id = "_GlobalTimeData_";

			Add(GlobalTimeDataPart);
			GlobalTimeRangeCP.ConnectToDestination(this, GlobalTimeDataPart.InputPoint("GlobalTimeRange"));
			GlobalTimeUnitCP.ConnectToDestination(this, GlobalTimeDataPart.InputPoint("GlobalTimeUnit"));
		}

		#endregion

		#region Properties
		public DashboardDataProvider DataProvider 
		{
			get;
			private set;
		}

		public ConnectionPoint GlobalContextCP 
		{ 
			get; 
			private set; 
		}

		public ConnectionPoint GlobalTimeRangeCP 
		{
			get; 
			private set; 
		}
		public ConnectionPoint GlobalTimeUnitCP 
		{ 
			get; 
			private set; 
		}

		public PassThroughPart GlobalTimeDataPart
		{
			get;
			private set;
		}

		#endregion

		#region Generic datasource publishing interface. Loosely modelled after TimeDataSource interface.

		public void Add(GenericTableSource gts)
		{
			// Parts are looked up by table name, so a table name doubles as a part Id.
			var part = GetPart(gts.TableName);

			// A part with this name that is not a GenericTableProvider makes the call do nothing.
			if (part != null)
			{
				// Replace the datasource assigned with this part.
				var gtp = part as GenericTableProvider;
				if (gtp != null)
				{
					// Only the source is swapped, so existing parameter connections on the
					// provider are kept.
					gtp.TableSource = gts;
					Invalidate();
				}
			}
			else
			{
				// create and connect a GenericTableProvider for this genericsource.
				Add(new GenericTableProvider(gts, this));
				// The handler is attached only when the provider is first created, so repeated Add
				// calls for the same table never subscribe twice.
				var inputPoint = InputPoint(gts.TableName);
				if (inputPoint != null)
				{
					inputPoint.ValueChanged += TablePointValueChanged;
				}
			}
		}

		/// <summary>
		/// Connects only when both the provider and its named parameter input exist; otherwise the
		/// call does nothing.
		/// </summary>
		public void ConnectGenericDatasourceParameter(ConnectionPoint selectedKeyCP, string tableName, string parameterName)
		{
			var genericProvider = GetPart(tableName) as GenericTableProvider;

			if (genericProvider != null)
			{
				var pointToConnect = genericProvider.InputPoint(parameterName);
				if (pointToConnect != null)
				{
					selectedKeyCP.ConnectToDestination(this, pointToConnect);
				}
			}
		}

		public void DisconnectGenericDatasourceParameter(ConnectionPoint selectedKeyCP, string tableName, string parameterName)
		{
			var genericProvider = GetPart(tableName) as GenericTableProvider;

			if (genericProvider != null)
			{
				var pointToConnect = genericProvider.InputPoint(parameterName);
				if (pointToConnect != null)
				{
					// Removes the connection that currently feeds the parameter input.
					selectedKeyCP.RemoveConnection(pointToConnect.InputConnection);
				}
			}
		}

		internal void InvalidateGenericDataSource(GenericTableSource ds)
		{
			// GenericTableCollection sets HoldEvaluation during bulk updates, so provider
			// re-evaluation is skipped while it is set.
			if (HoldEvaluation)
				return;

			var genericProvider = GetPart(ds.TableName) as GenericTableProvider;

			if (genericProvider != null)
			{
				// Only this provider is re-evaluated, not the whole engine.
				genericProvider.Evaluate();
			}
		}

		private void TablePointValueChanged(object sender, EventArgs e)
		{
			var cp = sender as ConnectionPoint;
			if (cp != null)
			{
				var value = cp.Value as GenericTable;
				// Null values, written when tables are cleared or removed, are not forwarded.
				if (value != null)
				{					
					DataProvider.AddOrReplaceGenericTable(value);
				}
			}
		}

		public ProxyPart RegisterElement(GalleryElementBase ge)
		{
			// The element is wrapped in a proxy part added to the graph, and the caller gets the
			// proxy to wire it.
			var proxyPart = new Velrania.Parts.ProxyPart(ge);
			Add(proxyPart);
			return proxyPart;
		}
		#endregion

		#region GetFreeGenericParameters

		/// <summary>
		/// The method is lazy, so the parts are scanned only when the result is enumerated. It
		/// yields one parameter for each unconnected input of each provider, named after the point
		/// Id and labelled with the provider's table name.
		/// </summary>
		public IEnumerable<DashboardParameter> GetFreeGenericSourceParameters()
		{
			foreach (Part part in Parts)
			{
				GenericTableProvider gtableProvider = part as GenericTableProvider;
				if (gtableProvider != null)
				{
					foreach (ConnectionPoint cp in gtableProvider.GetFreeInputs())
					{
						var tableName = gtableProvider.TableSource.TableName;
						yield return new DashboardParameter(
							cp.Id,
							GenericTableParameterKind.DataQuery,
							tableName,
							"Query '" + tableName + "' parameters") { IsInputParameter = true };
					}
				}
			}
		}
		#endregion
	}
}
