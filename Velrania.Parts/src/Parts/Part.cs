/*
 * Represents one node of the calculation graph: a set of named input and output connection points
 * attached to a target object. Points are created explicitly, on demand by name, or by reflecting
 * over the target's properties marked with the input, required-input or output attributes. Each
 * new point is bound to its target property in the direction chosen. The owning composite reads
 * NeedsEvaluation and EvaluationPriority to schedule the part and calls Evaluate, which forwards
 * to the target when it implements ICanEvaluate. The composite also uses the connection-removal
 * helpers when the part is taken out of the graph.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using Velrania.Parts;
using System.Reflection;

namespace Parts
{
	public class Part : System.Windows.DependencyObject
	{
		private Collection<ConnectionPoint> inputs;
		private Collection<ConnectionPoint> outputs;

		public Part ()
			: base ()
		{
			inputs = new Collection<ConnectionPoint> ();
			outputs = new Collection<ConnectionPoint> ();
			// Starts true so that a newly created part is picked up in its owner's first
			// evaluation pass.
			NeedsEvaluation = true;
			Id = "";
		}

		/// <summary>
		/// Stores the target without creating any points; points for it are added later on demand,
		/// as CompositePart.Connect does through GetOrCreateInputPoint and GetOrCreateOutputPoint.
		/// </summary>
		internal Part (object target)
			: this ()
		{
			Target = target;
		}

		public void SetStandardTarget (ICanEvaluate target)
		{
			Target = target;
			// Must run after Target is assigned, because the points are derived from the
			// properties of the target's runtime type.
			AddConnectionPointsFromTargetProperties ();
		}

		public bool HasOutputConnections ()
		{
			foreach (ConnectionPoint cpt in Outputs) {
				// A null connection list counts the same as an empty one.
				if (cpt.Connections != null && cpt.Connections.Count () > 0)
					return true;
			}
			return false;
		}

		public bool IsInputValueRequired (string inputName)
		{
			ConnectionPoint cpt = InputPoint (inputName);
			// An unknown input name reads as not required rather than failing.
			if (cpt == null)
				return false;
			return cpt.IsInputValueRequired;
		}

		public void SetInputValueRequired (string inputName, bool required)
		{
			ConnectionPoint cpt = InputPoint (inputName);
			// An unknown input name is ignored.
			if (cpt != null)
				cpt.IsInputValueRequired = required;
		}

		public object Target {
			get;
			protected set;
		}

		public string Id {
			get;
			set;
		}

		public CompositePart Owner {
			get;
			internal set;
		}

		public Collection<ConnectionPoint> Inputs {
			get { return inputs; }
		}

		public Collection<ConnectionPoint> Outputs {
			get { return outputs; }
		}

		protected void AddConnectionPointsFromTargetProperties ()
		{
			PropertyInfo[] pia = Target.GetType ().GetProperties ();
			foreach (PropertyInfo pi in pia) {
				object[] attrs = pi.GetCustomAttributes (false);
				foreach (object attr in attrs) {
					// Only public properties are scanned, and attribute types are compared
					// exactly, so a subclass of these attributes creates no point; the break stops
					// at the first matching attribute, so a property yields at most one point.
					if (attr.GetType () == typeof (InputPropertyAttribute) || attr.GetType () == typeof (RequiredInputPropertyAttribute)) {
						// Inputs carry values from the point into the target property, while
						// outputs carry values from the property into the point.
						AddInput (DataFlowDirection.FromPointToTargetProperty, pi.Name);
						break;
					} else if (attr.GetType () == typeof (OutputPropertyAttribute)) {
						AddOutput (DataFlowDirection.FromTargetPropertyToPoint, pi.Name);
						break;
					}
				}
			}
		}

		public void AddInput (DataFlowDirection direction, params string[] inPointNames)
		{
			foreach (string pn in inPointNames) {
				// Points made here are flagged as part inputs, unlike the points that
				// GetOrCreatePoint creates.
				ConnectionPoint newInput = new ConnectionPoint (this, pn) { IsPartInput = true };
				AddInput (newInput, direction);
			}
		}

		public virtual void AddOutput (DataFlowDirection direction, params string[] outPointNames)
		{
			foreach (string pn in outPointNames) {
				ConnectionPoint newOutput = new ConnectionPoint (this, pn);
				AddOutput (newOutput, direction);
			}
		}

		public void AddInput (ConnectionPoint point, DataFlowDirection direction)
		{
			// Ids must be unique among inputs; a duplicate, or a point built for another part,
			// throws before anything is added, so the collection is unchanged on failure.
			foreach (ConnectionPoint cpt in inputs)
				if (cpt.Id == point.Id)
					throw (new Exception ("Cannot add input point '" + point.Id + "' because the point with the same Id alredy exists."));

			if (point.Part != this)
				throw (new Exception ("Cannot add input point '" + point.Id + "' because the owning part is wrong."));

			inputs.Add (point);

			// Any other direction value adds the point without binding it to a property.
			if (direction == DataFlowDirection.FromPointToTargetProperty)
				point.BindConnectionPointToTargetProperty ();
			else if (direction == DataFlowDirection.FromTargetPropertyToPoint)
				point.BindTargetPropertyToConnectionPoint ();
		}

		public void AddOutput (ConnectionPoint point, DataFlowDirection direction)
		{
			foreach (ConnectionPoint cpt in outputs)
				if (cpt.Id == point.Id)
					throw (new Exception ("Cannot add output point '" + point.Id + "' because the point with the same Id alredy exists."));

			if (point.Part != this)
				throw (new Exception ("Cannot add output point '" + point.Id + "' because the owning part is wrong."));

			outputs.Add (point);
			if (direction == DataFlowDirection.FromPointToTargetProperty)
				point.BindConnectionPointToTargetProperty ();
			else if (direction == DataFlowDirection.FromTargetPropertyToPoint)
				point.BindTargetPropertyToConnectionPoint ();
		}

		public ConnectionPoint InputPoint (string name)
		{
			foreach (ConnectionPoint p in Inputs)
				if (p.Id == name)
					return p;
			return null;
		}

		public ConnectionPoint OutputPoint (string name)
		{
			foreach (ConnectionPoint p in Outputs)
				if (p.Id == name)
					return p;
			return null;
		}

		public virtual void Evaluate ()
		{
			if (Target is ICanEvaluate)
				(Target as ICanEvaluate).Evaluate ();
		}

		public virtual void OnInputValueChanged (ConnectionPoint inputPoint)
		{
		}

		internal int EvaluationPriority {
			get;
			set;
		}

		internal bool NeedsEvaluation {
			get;
			set;
		}

		public ConnectionPoint GetOrCreateInputPoint (string propertyName)
		{
			return GetOrCreatePoint (propertyName, true);
		}

		public ConnectionPoint GetOrCreateOutputPoint (string propertyName)
		{
			return GetOrCreatePoint (propertyName, false);
		}

		/// <summary>
		/// Returns the existing point with that Id, otherwise adds a new one without the duplicate
		/// and owner checks of AddInput and AddOutput and without binding it to a target property.
		/// </summary>
		private ConnectionPoint GetOrCreatePoint (string propertyName, bool isInputPoint)
		{
			Collection<ConnectionPoint> pointCollection = isInputPoint ? inputs : outputs;
			foreach (ConnectionPoint point in pointCollection)
				if (point.Id == propertyName)
					return point;

			ConnectionPoint newPoint = new ConnectionPoint (this, propertyName);
			pointCollection.Add (newPoint);
			return newPoint;
		}


		internal void RemoveConnectionsTo (Part destination)
		{
			// Matching connections are gathered first and removed afterwards, so a point's
			// connection list is not changed while it is being enumerated. Clearing
			// InputConnection on each destination stops it from reading from this part.
			Collection<Connection> toBeRemoved = new Collection<Connection> ();
			foreach (ConnectionPoint cpt in Outputs) {
				foreach (Connection connection in cpt.Connections) {
					if (connection.DestinationPoint.Part == destination)
						toBeRemoved.Add (connection);
				}
				if (toBeRemoved.Count > 0) {
					foreach (Connection c in toBeRemoved) {
						c.DestinationPoint.InputConnection = null;
						cpt.RemoveConnection (c);
					}
					toBeRemoved.Clear ();
				}
			}
		}

		internal void RemoveOutgoingConnections ()
		{
			foreach (ConnectionPoint cpt in Outputs)
				cpt.RemoveOutputConnections ();
		}

		public override string ToString ()
		{
			// For example, Part 'sum'.
			return (this.GetType ().Name + " '" + Id + "'");
		}


		public virtual string DumpString (string indent)
		{
			StringBuilder ret = new StringBuilder ();
			return "";
		}
	}
}
