/*
 * Lets an external object, typically a named WPF element, take part in the engine that owns it as
 * a computing part. RegisterOutput publishes a named output of the object. It adopts an engine
 * internal point with the matching "Id.output" signature if one already exists, otherwise it
 * creates a new point. DefineInput resolves a ValueExpression against the engine, connects the
 * result to a named input point, and binds that point to the target property. Both methods require
 * Owner to be the engine ComputingPart.
 */
using System.Collections.Generic;
using System.Windows;
using Parts;

namespace Velrania.Parts
{
    public class ProxyPart : ComputingPart
    {
        public ProxyPart(FrameworkElement element)
            : base(element)
        {
            // The element's Name becomes the Id, so expressions refer to the element by that name.
            Id = element.Name;
        }

        public ProxyPart(object element, string id)
            : base(element)
        {
            Id = id;
        }

        ComputingPart Engine
        {
            get { return Owner as ComputingPart; }
        }

        public ConnectionPoint RegisterOutput(string outputName)
        {
            // For Id "chart1" and output "Series" the search text is "chart1.Series". This is the
            // text an output expression uses to name its point when the part did not exist yet.
            string id = Id + "." + outputName;
            ConnectionPoint result = null;
            foreach (ConnectionPoint internalPoint in Engine.InternalPoints)
            {
                if(internalPoint.Signature == id)
                {
                    result = internalPoint;
                    // The adopted point is renamed to the bare output name and moved from the
                    // engine's internal points to this part's outputs, so it is not a new object.
                    result.Id = outputName;
                    break;
                }
            }
            if (result == null)
                result = new ConnectionPoint(this, outputName);
            else
                Engine.InternalPoints.Remove(result);

            Outputs.Add(result);
            return result;
        }

        public ConnectionPoint DefineInput(string inputName, ValueExpression valueExpression)
        {
            ConnectionPoint inputPoint = GetOrCreateInputPoint(inputName);
            ConnectionPoint cp = valueExpression.GetValuePoint(Engine);
            // If the input is already fed by the same source point, the method returns early and
            // neither connects again nor rebinds.
            if (inputPoint != null && inputPoint.InputConnection != null && inputPoint.InputConnection.SourcePoint == cp)
                return inputPoint;
            
            if (cp != null && inputPoint != null)
                cp.ConnectToDestination(Engine, inputPoint);
            // Binding happens even when the expression gave no value point, so the input stays
            // tied to the target property.
            inputPoint.BindConnectionPointToTargetProperty();

            return inputPoint;
        }

        public override void Evaluate()
        {
            // Evaluation is forwarded only when the target implements ICanEvaluate. For any other
            // target it does nothing.
            if (Target is ICanEvaluate)
                (Target as ICanEvaluate).Evaluate();
        }
    }
}
