/*
 * Forms the wiring layer of the part graph: points hold values, connections carry them from an
 * output point to one input point, and small parts merge or forward values. Setting a point's
 * Value fires the dependency property callback. That callback informs the owning part for input
 * points, writes the target object and stores the value on every outgoing connection. A connection
 * with a new value notifies its owning composite and marks itself as holding it. PassValue later
 * delivers that value, converted if needed, to the destination, which repeats the cycle.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Data;
using ComponentArt.Win.DataVisualization.Common;
using System.Collections.ObjectModel;
using Velrania.Data;
using Velrania.Parts;
using Velrania.Functions;
using Velrania;

namespace Parts
{
	/// <summary>
	/// Last keeps the value of whichever input changed most recently; Priority takes the first
	/// defined input in Inputs order.
	/// </summary>
	public enum ConcentratorValueStrategy
	{
		Last,
		Priority,
	}

	public class PartEventArgs : EventArgs
	{
		public PartEventArgs(Part part)
		{
			this.Part = part;
		}

		public Part Part { get; private set; }
	}

	/// <summary>
	/// Merges its inputs into one value and writes it to every output on Evaluate; the
	/// parameterless constructor leaves the strategy at Last.
	/// </summary>
	public class Concetrator : Part
	{
		ConcentratorValueStrategy strategy;
		object val = ConnectionPoint.UndefinedValue;

		public Concetrator()
		{
		}

		public Concetrator(ConcentratorValueStrategy strategy)
		{
			this.strategy = strategy;
		}

		public override void OnInputValueChanged(ConnectionPoint inputPoint)
		{
			switch (strategy)
			{
				case ConcentratorValueStrategy.Last:
					val = inputPoint.Value;
					break;

				case ConcentratorValueStrategy.Priority:
					// If no input is defined, the previously stored value is kept.
					foreach (var p in Inputs)
					{
						if (p.IsValueDefined())
						{
							val = p.Value;
							break;
						}
					}
					break;
			}
		}

		public override void Evaluate()
		{
			foreach (var p in Outputs)
			{
				p.Value = val;
			}
		}
	}

	public class Connection
	{
		public Connection(CompositePart owner, ConnectionPoint sourcePoint, ConnectionPoint targetPoint)
		{
			this.Owner = owner;
			this.SourcePoint = sourcePoint;
			this.DestinationPoint = targetPoint;
			// Registering as the destination's input connection detaches any earlier connection
			// from another source. IsPartInput makes later changes on the target call its part's
			// OnInputValueChanged.
			this.DestinationPoint.InputConnection = this;
			targetPoint.IsPartInput = true;
			if (sourcePoint.IsValueDefined())
			{
				Value = sourcePoint.Value;
			}
		}

		object val = ConnectionPoint.UndefinedValue;

		public CompositePart Owner { get; private set; }
		public ConnectionPoint SourcePoint { get; private set; }
		public ConnectionPoint DestinationPoint { get; private set; }
		public Func<object, object> Conversion { get; set; }

		public object Value
		{
			get
			{
				return val;
			}

			set
			{
				// Only a real change notifies the owner and flags the connection, so repeating the
				// same value does nothing.
				if (!object.Equals(val, value))
				{
					val = value;
					Owner.NotifyConnectionHoldingValue(this);
					HoldingValue = true;
				}
			}
		}

		public bool HoldingValue { get; set; }

		/// <summary>
		/// Delivers the held value, through Conversion when set; the destination propagates it
		/// further only if it differs from its current value.
		/// </summary>
		public void PassValue()
		{
			if (Conversion != null)
			{
				DestinationPoint.Value = Conversion(Value);
			}
			else
			{
				DestinationPoint.Value = Value;
			}
			HoldingValue = false;
		}

		public override string ToString()
		{
			return SourcePoint.ToString() + " -> " + DestinationPoint.ToString();
		}
	}

	public enum DataFlowDirection
	{
		FromPointToTargetProperty,
		FromTargetPropertyToPoint,
		None
	}

	public class ConnectionPoint : DependencyObject
	{

		Collection<Connection> connections = new Collection<Connection>();
		Connection inputConnection;
		Binding binding;

		public static object UndefinedValue = SpecialValue.Undefined;

		/// <summary>
		/// Defaults to the undefined marker, so a new point reports IsValueDefined as false until a
		/// value is set.
		/// </summary>
		public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(object), typeof(ConnectionPoint), new PropertyMetadata(UndefinedValue, OnValueChanged));

		public ConnectionPoint(Part part, string propertyName)
		{
			this.Part = part;
			this.Id = propertyName;

			Connections = connections;
			if (part != null)
			{
				Signature = part.Id + "." + Id;
			}

		}

		public string Signature { get; set; }

		public event EventHandler ValueChanged;

		public Part Part { get; set; }
		public string Id { get; set; }
		public Connection InputConnection
		{
			get
			{
				return inputConnection;
			}

			set
			{
				if (value != inputConnection)
				{
					// Same source: the existing connection stays and the new one is ignored.
					if (value != null && inputConnection != null && value.SourcePoint == inputConnection.SourcePoint)
					{
						return;
					}
					else if (inputConnection != null && inputConnection.SourcePoint != null)
					{
						// The new connection is stored before the old one is removed, so
						// RemoveConnection sees the input no longer points at the old one and
						// leaves the new one in place.
						var ico = inputConnection;
						inputConnection = value;
						ico.SourcePoint.RemoveConnection(ico);
					}
					else
					{
						inputConnection = value;
					}
				}
			}
		}
		public IEnumerable<Connection> Connections { get; private set; }

		bool changedSinceLastEvaluation;
		public bool ChangedSinceLastEvaluation
		{
			get { return changedSinceLastEvaluation; }
		}

		public bool IsInputValueRequired { get; set; }

		public bool IsValueDefined()
		{
			return Value != SpecialValue.Undefined;
		}

		public object Value
		{
			get
			{
				return GetValue(ValueProperty);
			}

			set
			{
				SetValue(ValueProperty, value);
			}
		}

		static void OnValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			var p = (ConnectionPoint)o;
			if (!object.Equals(e.OldValue, e.NewValue))
			{
				p.changedSinceLastEvaluation = true;
				p.HandleNewValueSet();
			}
		}

		public Connection ConnectToDestination(CompositePart owner, ConnectionPoint destination)
		{
			Connection connection;
			// Reconnecting the same pair reuses the existing connection. Otherwise the
			// destination's old connection is first detached from its source, because a point
			// holds only one input connection.
			if (destination.InputConnection != null && destination.InputConnection.SourcePoint == this)
			{
				connection = destination.InputConnection;
			}
			else
			{
				if (destination.InputConnection != null && destination.InputConnection.SourcePoint != null)
				{
					destination.InputConnection.SourcePoint.RemoveConnection(destination.InputConnection);
				}
				connection = new Connection(owner, this, destination);
				this.connections.Add(connection);
			}
			// The current value is pushed at once rather than waiting for the next change.
			if (this.IsValueDefined()) connection.Value = this.Value;
			return connection;
		}

		public void RemoveConnection(Connection connection)
		{
			// Connections starting elsewhere are ignored; the destination is cleared only if it
			// still refers to this connection.
			if (connection.SourcePoint == this)
			{
				if (connection.DestinationPoint.InputConnection == connection)
				{
					connection.DestinationPoint.InputConnection = null;
				}
				connections.Remove(connection);
			}
		}

		public void RemoveOutputConnections()
		{
			// Iterates over a copy because RemoveConnection removes items from the collection.
			var cs = connections.ToArray();
			foreach (var c in cs)
			{
				RemoveConnection(c);
			}
		}

		public void PassConnectionsTo(ConnectionPoint point)
		{
			ConnectionPoint cp;
			foreach (var c in connections.ToArray())
			{
				cp = c.DestinationPoint;
				// Clearing the input connection first makes ConnectToDestination create a fresh
				// connection from point. point must belong to a part that has an Owner.
				c.DestinationPoint.InputConnection = null;
				point.ConnectToDestination(point.Part.Owner, cp);
			}
			this.connections.Clear();
		}

		internal void ResetChangedState()
		{
			changedSinceLastEvaluation = false;
		}

		void HandleNewValueSet()
		{
			// Order: the owning part hears of input changes first, then the target property is
			// written with errors swallowed, then outgoing connections take the value, and
			// ValueChanged fires last.
			if (IsPartInput) Part.OnInputValueChanged(this);

			if (gpi != null)
			{
				try
				{
					gpi.SetValue(Part.Target, Value);
				}
				catch
				{
				}
			}

			foreach (var c in Connections)
			{
				c.Value = Value;
			}
			if (ValueChanged != null)
			{
				ValueChanged(this, EventArgs.Empty);
			}

		}

		public bool IsPartInput { get; set; }

		GenericPropertyInfo gpi;

		internal void BindConnectionPointToTargetProperty()
		{
			// Point-to-target direction: stores an accessor for the target property named by Id,
			// which HandleNewValueSet writes through.
			if (Part.Target == null) return;
			gpi = new GenericPropertyInfo(Id);
		}

		internal void BindTargetPropertyToConnectionPoint()
		{
			// Target-to-point direction: a one-way binding copies the target property named by Id
			// into Value, so target changes enter the graph through OnValueChanged.
			if (Part.Target == null) return;
			var path = new PropertyPath(Id);
			binding = new Binding() { Path = path };
			binding.Source = Part.Target;
			binding.Mode = BindingMode.OneWay;
			BindingOperations.SetBinding(this, ValueProperty, binding);
		}

		public override string ToString()
		{
			if (Part != null)
			{
				if (Part.Id != "")
				{
					return Part.Id + "." + Id;
				}
				else if (Part is FunctionPoint)
				{
					return "[" + (Part as FunctionPoint).FunctionName + "]." + Id;
				}
				return Part.GetType().Name + "." + Id;
			}
			else if (Signature != null)
			{
				return "ConnectionPoint internal Signature: '" + Signature + "'";
			}
			return "ConnectionPoint Id: '" + Id + "'";
		}

	}

	public enum ConnectionPointKind
	{
		Input,
		Output,
		Internal,
	}

	public class PassThroughPart : Part
	{
		/// <summary>
		/// Each name yields an input and an output with the same Id; Evaluate copies each input's
		/// value to its namesake output.
		/// </summary>
		public PassThroughPart(IEnumerable<string> pointNames)
		{
			foreach (var n in pointNames)
			{
				Inputs.Add(new ConnectionPoint(this, n));
				Outputs.Add(new ConnectionPoint(this, n));
			}
		}

		public override void Evaluate()
		{
			foreach (var p in Inputs)
			{
				this.OutputPoint(p.Id).Value = p.Value;
			}
		}
	}

	public interface ICanEvaluate
	{
		void Evaluate();
	}
}
