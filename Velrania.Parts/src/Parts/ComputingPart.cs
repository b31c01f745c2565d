/*
 * A composite part that is itself evaluable and builds its function parts by reflection. A
 * process-wide, lock-guarded list of assemblies is searched for types deriving from Function, and
 * a function is instantiated by matching its simple type name. Each instance gets an automatic
 * signature made from its type name and a global counter, and exposes its attribute-marked
 * properties as connection points. Dotted point signatures resolve to its own inputs, to outputs
 * of its children or to placeholder internal points. Function points added to it receive Ids
 * numbered per function name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;

using Velrania;
using Velrania.Parts;
using Parts;

using System.Windows;

namespace Velrania.Parts
{
	public class ComputingPart : CompositePart, IPartWithSignature, ICanEvaluate
	{
		/// <summary>
		/// Guards functionAssemblies in both UsingAssembly overloads, which skip an assembly whose
		/// FullName is already listed.
		/// </summary>
		public static object mutexLock = new object ();
		public static Collection<System.Reflection.Assembly> functionAssemblies = new Collection<System.Reflection.Assembly> ();

		/// <summary>
		/// Counts instances across all ComputingPart types and feeds the default Signature.
		/// </summary>
		private static int cnt = 0;

		public static void UsingAssembly (string assemblyString)
		{
			lock (mutexLock) {
				foreach (System.Reflection.Assembly a in functionAssemblies) {
					if (a.FullName == assemblyString)
						return;
				}

				// The string is parsed as a full assembly name and loaded; a load failure
				// propagates to the caller and nothing is added.
				AssemblyName an = new AssemblyName (assemblyString);
				functionAssemblies.Add (System.Reflection.Assembly.Load (an));
			}
		}

		public static void UsingAssembly (Assembly assembly)
		{
			lock (mutexLock) {
				foreach (System.Reflection.Assembly a in functionAssemblies) {
					if (assembly.FullName == a.FullName)
						return;
				}
				functionAssemblies.Add (assembly);
			}
		}

		public ComputingPart (object target)
			: this ()
		{
			// The parameterless constructor has already run with Target set to this and created
			// points from this type's properties. The target then replaces this, and an
			// ICanEvaluate target adds points from its own properties; a name this type already
			// uses makes AddInput or AddOutput throw.
			Target = target;
			if (target is ICanEvaluate)
				SetStandardTarget (target as ICanEvaluate);
		}

		Dictionary<string, int> namesDict = new Dictionary<string, int> ();

		public ComputingPart ()
			: base ()
		{
			Target = this;
			cnt++;
			// For example, when the counter reaches 3 the name is ComputingPart_03; the counter is
			// padded to two digits, so 100 gives ComputingPart_100.
			Signature =this.GetType().Name +"_"+ cnt.ToString("00");
			CreateConnectionPointsFromProperties ();
		}

		/// <summary>
		/// Signature of this instance. Default signature is generated automatically from the calss name.
		/// </summary>
		public string Signature {
			get;
			private set;
		}

		public Part GetPart (string partName)
		{
			foreach (Part p in Parts)
				if (p.Id == partName)
					return p;

			return null;
		}

		public ConnectionPoint GetOrCreatePoint (string pointSignature)
		{
			// Existing inputs and internal points are matched by Signature first, so a repeated
			// request returns the same point.
			foreach (ConnectionPoint cp in Inputs.Union(InternalPoints))
				if (cp.Signature == pointSignature)
					return cp;

			string[] signature = pointSignature.Split ('.');

			ConnectionPoint newPoint;
			// A signature without a dot names a new input of this part. A signature like
			// sum1.Result resolves to output Result of child sum1, and only the first two segments
			// are used.
			if (signature.Length == 1) {
				// "this" signature -- we are trying to connect to an input of this part
				newPoint = new ConnectionPoint (this, pointSignature);
				AddInput (newPoint, DataFlowDirection.FromTargetPropertyToPoint);
			} else {
				foreach (Part p in Parts)
					if (p.Id == signature[0]) {
						if (p.OutputPoint (signature[1]) != null)
							return p.OutputPoint (signature[1]);

						// A known child that lacks the named output throws instead of creating a
						// point.
						throw (new Exception ("Part '" + p.Id + "' doesn't have output '" + signature[1] + "'."));
					}

				// create internal connection point. this will notify the runtime that this point is invalid (part doesn't exist)
				newPoint = new ConnectionPoint (null, "");
				newPoint.Signature = pointSignature;
				InternalPoints.Add (newPoint);					
			}
			return newPoint;
		}

		/// <summary>
		/// Returns all types in the function assemblies that are, or derive from, the given base type.
		/// </summary>
		IEnumerable<Type> GetAvailableTypes(Type baseType)
		{
			// With no assembly registered, the executing assembly is registered first, and a null
			// baseType yields every type.
			Assembly[] assemblies;
			lock (mutexLock) {
				if (functionAssemblies.Count == 0)
					UsingAssembly (Assembly.GetExecutingAssembly ().FullName);
				assemblies = functionAssemblies.ToArray ();
			}

			foreach (Assembly assembly in assemblies)
				foreach (Type type in assembly.GetTypes())
			{				
				// select all types which match the base type
				if (baseType == null ||((type == baseType || type.IsSubclassOf(baseType))))
					yield return type;
			}
		}

		/// <summary>
		/// Dump runs after every rebuild of the evaluation order.
		/// </summary>
		protected override void ComputeEvaluationStructure ()
		{
			base.ComputeEvaluationStructure ();
			Dump ("");
		}

		public void Dump (string indent)
		{
			bool first = false;
			string ind = indent + "    ";
			foreach (ConnectionPoint cp in Inputs) {
				if (!first) {
					ind += "  ";
					first = true;
				}
			}

			first = false;

			ind = indent + "    ";
			foreach (ConnectionPoint cp in Outputs) {

				string ret = null;
				if (!first) {
					ind += "  ";
					first = true;
				}
				ret = ind + cp.Id + " --> ";
				foreach (Connection c in cp.Connections) {
					ret = ret + c.DestinationPoint.ToString () + ",";
				}
				ret = ret.TrimEnd (',');
				Console.WriteLine (ret);
			}

			// Recurses into child function points and computing parts with the same indent.
			foreach (Part p in Parts) {
				if (p is FunctionPoint)
					(p as FunctionPoint).Dump (indent);
				else if (p is ComputingPart)
					(p as ComputingPart).Dump (indent);
			}
		}

		private void CreateConnectionPointsFromProperties ()
		{
			// create connection points for custom attributes
			PropertyInfo[] pia = Target.GetType ().GetProperties ();
			foreach (PropertyInfo pi in pia) {
				// get all custom attributes
				object[] attrs = pi.GetCustomAttributes (false);
				// check if any of the custom attributes if of interest
				foreach (object attr in attrs) {
					Type t = attr.GetType ();
					// The directions are the reverse of those in
					// Part.AddConnectionPointsFromTargetProperties: inputs take the property's
					// value into the point, while outputs write the point's value into the
					// property.
					if (t == typeof (InputPropertyAttribute) || t == typeof(RequiredInputPropertyAttribute)) {
						AddInput (DataFlowDirection.FromTargetPropertyToPoint, pi.Name);
						break;
					} else if (t == typeof (OutputPropertyAttribute)) {
						AddOutput (DataFlowDirection.FromPointToTargetProperty, pi.Name);
						break;
					}
				}
			}
		}

		/// <summary>
		/// Matches the simple type name only, so the first registered assembly holding a Function
		/// type of that name wins. The instance is created with the parameterless constructor, and
		/// null is returned when no type matches.
		/// </summary>
		internal Function GetFunction (string functionName)
		{
			// find function by name
			foreach (Type t in GetAvailableTypes(typeof(Function)))
				if (t.Name == functionName)
					return Activator.CreateInstance (t) as Function;
			return null;
		}

		FunctionPoint GetFunctionPointBySignature (string signature)
		{
			foreach (Part p in Parts)
				if (p is FunctionPoint && (p as FunctionPoint).Signature == signature)
					return p as FunctionPoint;
			return null;
		}

		internal void AddFunctionPoint (FunctionPoint fpt)
		{
			// namesDict counts function points per function name on this instance: the first Sum
			// gets Sum01 and the second Sum02. The counter advances even when the point already
			// has an Id.
			int index = 0;
			namesDict.TryGetValue (fpt.FunctionName, out index);
			index++;
			if (string.IsNullOrEmpty (fpt.Id))
				fpt.Id = fpt.FunctionName + index.ToString ("00");

			namesDict[fpt.FunctionName] = index;

			Add (fpt);
		}
	}
}
