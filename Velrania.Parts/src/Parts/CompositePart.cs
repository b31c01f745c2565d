/*
 * Holds a graph of child parts and evaluates it. Connect finds or creates the part that controls
 * each end, or uses this composite's own points when an end is the composite's Target, then links
 * the points and marks the evaluation structure stale. When a connection holds a new value it
 * notifies the composite. The composite flags the destination part and, unless evaluation is held,
 * queues a single Evaluate on the dispatcher. Evaluate rebuilds the dependency sets and the part
 * order when they are stale, then repeatedly takes the first flagged part, pulls held values into
 * its inputs and evaluates it if all required inputs are defined.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using Velrania.Parts;
using System.Windows;

using ComponentArt.Win.DataVisualization.Utils;

namespace Parts
{
	public class CompositePart : Part
	{
		public CompositePart ()
			: this (null)
		{
		}

		/// <summary>
		/// Evaluation starts held, so nothing is queued or run until HoldEvaluation is set to
		/// false.
		/// </summary>
		bool holdingEvaluation = true;

		public CompositePart (object target)
			: base (target)
		{
			partCollection = new Collection<Part> ();
			InternalPoints = new Collection<ConnectionPoint> ();
			// Parts exposes the same collection as partCollection, which the ordering code
			// reorders in place.
			Parts=partCollection;
		}

		public event EventHandler<PartEventArgs> OnEvaluationCompleted;

		public IEnumerable<Part> Parts {
			get;
			private set;
		}

		public Collection<ConnectionPoint> InternalPoints {
			get;
			private set;
		}

		/// <summary>
		/// When no child has the Id, a plain Part with no target and no points is created; if Ids
		/// repeat, the first match wins.
		/// </summary>
		public Part GetOrCreatePart (string partId)
		{
			foreach (Part p in Parts)
				if (p.Id == partId)
					return p;

			Part part = new Part () { Id = partId };
			Add (part);
			return part;
		}

		public void Add (Part part)
		{
			if (!partCollection.Contains (part)) {
				partCollection.Add (part);
				evaluationStructureUpToDate = false;
			}

			// A part owned by another composite causes an exception; adding the same part a second
			// time only sets Owner to this composite again.
			if (part.Owner != null && part.Owner != this)
				throw (new Exception ("Cannot add part that belongs to another composite part."));

			part.Owner = this;
		}

		public void Remove (Part part)
		{
			if (partCollection.Contains (part)) {
				// Every child, including the part being removed, first drops its connections into
				// that part; then the part's own outgoing connections are removed, so links in
				// both directions are taken down.
				foreach (Part p in Parts){
					p.RemoveConnectionsTo (part);
				}
				part.RemoveOutgoingConnections ();
				partCollection.Remove (part);
				evaluationStructureUpToDate = false;
			}
		}

		public Connection Connect (object source, string sourceProperty, object destination, string destinationProperty)
		{
			ConnectionPoint sourcePoint;
			ConnectionPoint destinationPoint;

			// create the source conection point
			if (source == Target)
				sourcePoint = GetOrCreateInputPoint (sourceProperty);
			else {
				// A source that is not the Target is mapped to its controlling part, which is
				// created and added when needed, and the source property becomes an output point
				// of that part.
				sourcePoint = GetOrCreateControllingPart (source).GetOrCreateOutputPoint (sourceProperty); ;
			}

			// create destination connection point for the destination property
			if (destination == Target)
				destinationPoint = GetOrCreateOutputPoint (destinationProperty);
			else
				destinationPoint = GetOrCreateControllingPart (destination).GetOrCreateInputPoint (destinationProperty);

			evaluationStructureUpToDate = false;

			// The composite is passed along with the destination point;
			// NotifyConnectionHoldingValue is the composite's entry point for value notifications.
			return sourcePoint.ConnectToDestination (this, destinationPoint);
		}

		public Connection Connect (string sourceProperty, object destination, string destinationProperty)
		{
			return Connect (Target, sourceProperty, destination, destinationProperty);
		}

		public Connection Connect (object source, string sourceProperty, string destinationProperty)
		{
			return Connect (source, sourceProperty, Target, destinationProperty);
		}

		public bool HoldEvaluation {
			get { return holdingEvaluation; }
			set {
				// Only a change to false runs Evaluate, immediately and synchronously; setting the
				// value to true only stops later Invalidate calls from queueing work.
				if (holdingEvaluation != value) {
					holdingEvaluation = value;
					if (!holdingEvaluation)
						Evaluate ();
				}
			}
		}

		internal void NotifyConnectionHoldingValue (Connection connection)
		{
			// Flags the receiving part so that the pass Invalidate schedules will evaluate it.
			RegisterPartNeedingEvaluation (connection.DestinationPoint.Part);
			Invalidate ();
		}

		public void Invalidate ()
		{
			// evaluationScheduled stops many value changes from queueing more than one Evaluate
			// before that Evaluate runs; Evaluate clears the flag.
			if (!evaluationScheduled && !holdingEvaluation) {
				// dispatch the evaluation execution on the UI (dispatcher) thread
				DispatcherQueue.Current.QueueMethod (new DispatcherQueue.QueuedMethod (Evaluate));
				evaluationScheduled = true;
			}
		}

		bool evaluationScheduled = false;

		#region parts evaluation

		public override void Evaluate ()
		{
			if (!evaluationStructureUpToDate)
				ComputeEvaluationStructure ();

			Part part;
			// The loop ends only when no part is flagged. GetNextPartToEvaluate rescans from the
			// start each time, so a part flagged during this pass (for example, one fed by a part
			// just evaluated) is picked up in the same loop, earliest in order first.
			while (true) {
				// get the next part that needs evaluation
				part = GetNextPartToEvaluate ();

				if (part == null)
					break;

				bool allRequiredInputsAreSet = true;
				foreach (ConnectionPoint inCpt in part.Inputs) {
					// Held values are passed into the inputs first, so the required-input check
					// sees the newest values.
					if (inCpt.InputConnection != null && inCpt.InputConnection.HoldingValue)
						inCpt.InputConnection.PassValue ();
					if (inCpt.IsInputValueRequired && !inCpt.IsValueDefined ())
						allRequiredInputsAreSet = false;
				}

				// A part that lacks a required input is skipped with its flag already cleared, so
				// it waits until another value reaches it.
				if (allRequiredInputsAreSet) {
					try {
						// An exception from one part is swallowed, so the remaining flagged parts
						// are still evaluated.
						part.Evaluate ();
					} catch (Exception) {
					}

					// Changed state is reset only on parts that ran; skipped parts keep theirs.
					foreach (ConnectionPoint cpt in part.Inputs)
						cpt.ResetChangedState ();
				}
			}

			// notify the parent part
			if (NeedsEvaluation) {
				// When this composite itself is flagged, values held on connections that feed its
				// own output points are passed on.
				foreach (ConnectionPoint p in this.Outputs)
					if (p.InputConnection != null && p.InputConnection.HoldingValue)
						p.InputConnection.PassValue ();
			}

			// execution of the scheduled evaluation (triggered by Invalidate()) has started
			// remove the evaluation tag to allow another scheduled evaluation
			evaluationScheduled = false;

			// evaluation has finished
			// remove evaluation tag to allow another scheduled evaluation
			if (!evaluationScheduled) {
				foreach (ConnectionPoint cpt in this.Outputs)
					if (cpt.InputConnection != null && cpt.InputConnection.HoldingValue)
						cpt.InputConnection.PassValue ();
			}

			// Raised at the end of every Evaluate, whether or not any child part ran.
			if (OnEvaluationCompleted != null)
				OnEvaluationCompleted (this, new PartEventArgs (this));
		}

		/// <summary>
		/// Returns the part that controls the target, adding a new part for it if none exists yet.
		/// </summary>
		private Part GetOrCreateControllingPart (object target)
		{
			Part controllingPart = null;
			// A Part passed directly is adopted if it has no owner and used as it is if this
			// composite owns it; a part owned by another composite throws. Any other object is
			// matched by reference against the children's Targets, and a new Part wrapping it is
			// added when none matches.
			if (target is Part) {
				controllingPart = target as Part;
				if (controllingPart.Owner == null) {
					Add (controllingPart);
					return controllingPart;
				} else if (controllingPart.Owner == this)
					return controllingPart;
				else
					throw (new Exception("Cannot create connection to an external part."));
			} else {
				foreach (Part p in Parts)
					if (p.Target == target)
						return p;

				controllingPart = new Part (target);
				Add (controllingPart);
				return controllingPart;
			}
		}

		private void RegisterPartNeedingEvaluation (Part part)
		{
			part.NeedsEvaluation = true;
		}

		bool evaluationStructureUpToDate = false;
		int NParts {
			get { return partCollection.Count; }
		}

		Part GetNextPartToEvaluate ()
		{
			// Taking a part clears its flag, so each flag yields at most one evaluation.
			for (int i = 0; i < partCollection.Count; i++) {
				if (partCollection[i].NeedsEvaluation) {
					// mark the part
					partCollection[i].NeedsEvaluation = false;
					return partCollection[i];
				}
			}
			return null;
		}

		protected virtual void ComputeEvaluationStructure ()
		{
			// we'll need to know how many parts this part will invalidate
			if (!evaluationStructureUpToDate) {
				ComputePartDependency ();
				ComputeEvaluationOrder ();
				evaluationStructureUpToDate = true;
			}
		}

		private void ComputeEvaluationOrder ()
		{
			// Priority first holds the size of each part's transitive dependent set. Parts are
			// then sorted so that larger sets come first, and priority is finally overwritten with
			// the resulting position. For A→B→C the sizes are 2, 1 and 0, so the order is A, B, C
			// with priorities 0, 1 and 2, and an upstream part is evaluated before the parts it
			// feeds.
			int n = partCollection.Count;

			// All sizes are copied before any swap, because dependentParts is indexed by the order
			// partCollection had when the sets were built.
			for (int i = 0; i < n; i++)
				partCollection[i].EvaluationPriority = dependentParts[i].Count;

			// This exchange sort is descending by size, and parts with equal sizes may change
			// places.
			for (int i = 0; i < n - 1; i++)
				for (int j = i + 1; j < n; j++)
					if (partCollection[j].EvaluationPriority > partCollection[i].EvaluationPriority) {
						Part part = partCollection[i];
						partCollection[i] = partCollection[j];
						partCollection[j] = part;
					}

			for (int i = 0; i < n; i++)
				partCollection[i].EvaluationPriority = i;
		}

		private void ComputePartDependency ()
		{
			// get collections for all parts
			int n = NParts;
			// dependentParts[i] becomes the set of parts reachable from child i along output
			// connections.
			dependentParts = new Collection<Part>[n];
			int i = 0;
			foreach (Part p in Parts) {
				dependentParts[i] = new Collection<Part> ();
				i++;
			}

			i = 0;
			// The first pass records direct successors, without duplicates.
			while (i < n) {
				Part dp = partCollection[i];
				foreach (Part p in ImmediatelyDependentParts (dp)) {
					if (!dependentParts[i].Contains (p))
						dependentParts[i].Add (p);
				}
				i++;
			}

			bool changed = true;
			// Successors of successors are added until a full sweep adds nothing, which gives the
			// transitive closure. For A→B→C, A starts with {B}, gains C in the first sweep, and
			// the second sweep changes nothing.
			while (changed) {
				changed = false;
				i = 0;
				while (i < n) {
					// temp collection to work around problem of iterating and modifying a collection
					Collection<Part> dependentPartsTemp = new Collection<Part> ();
					foreach (Part p in dependentParts[i]) {
						Part op = p;
						// The part's own entry, present when the part lies on a cycle, is not
						// expanded further.
						if (op != partCollection[i]) {
							foreach (Part p1 in ImmediatelyDependentParts (op)) {
								if (!dependentParts[i].Contains (p1)) {
									dependentPartsTemp.Add (p1);
									changed = true;
								}
							}
						}
					}
					foreach (Part p in dependentPartsTemp) {
						if (!dependentParts[i].Contains (p))
							dependentParts[i].Add (p);
					}
					i++;
				}
			}
		}

		Collection<Part>[] dependentParts;

		private IEnumerable<Part> ImmediatelyDependentParts (Part p)
		{
			// A destination is yielded once per connection, so a part fed twice appears twice;
			// callers check Contains before adding.
			foreach (ConnectionPoint cp in p.Outputs)
				foreach (Connection c in cp.Connections)
					yield return c.DestinationPoint.Part;
		}

		Collection<Part> partCollection;

		#endregion

}

}
