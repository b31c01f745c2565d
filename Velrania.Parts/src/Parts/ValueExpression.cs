/*
 * Describes where a value comes from, as a ConnectionPoint in a ComputingPart container. The
 * source can be an output of a part (given directly, named, or produced by a PartExpression), an
 * input point of the container (by name or by instance), or a constant. A constant is stored in a
 * container input point named after its text. Signatures are the text form used to build
 * function-call signatures and point names, so expressions with equal text end up sharing points.
 * Instances are created only through the static factories.
 */
using System;
using System.Collections.Generic;
using Parts;

namespace Velrania.Parts
{
    //---------------------------------------------------
    // ValueExpressions
    //---------------------------------------------------
    public abstract class ValueExpression
    {
        /// <summary>
        /// Resolving may create points in the container as a side effect, and most variants
        /// remember what they resolved.
        /// </summary>
        public abstract ConnectionPoint GetValuePoint(ComputingPart container);
        public abstract string Signature { get; }

        public static ValueExpression FromOutputPoint(Part part, string pointName)
        {
            return new OutputPointValueExpression(part, pointName);
        }

        public static ValueExpression FromOutputPoint(PartExpression partE, string pointName)
        {
            return new OutputPointValueExpression(partE, pointName);
        }

        public static ValueExpression FromOutputPoint(string partName, string pointName)
        {
            return new OutputPointValueExpression(partName, pointName);
        }

        public static ValueExpression FromInputPoint(string pointName)
        {
            return new InputPointValueExpression(pointName);
        }

        public static ValueExpression FromInputPoint(ConnectionPoint point)
        {
            return new InputPointValueExpression(point);
        }

        public static ValueExpression FromValue(object value)
        {
            return new ConstantValueExpression(value);
        }
        //--------------------------------
        protected ValueExpression()
        {
        }

        //--------------------------------
        private class OutputPointValueExpression : ValueExpression
        {
            private PartExpression partE;
            private Part part;
            private string partName;
            private string outputName;

            public OutputPointValueExpression(PartExpression partE, string outputName)
            {
                this.partE = partE;
                this.outputName = outputName;
            }

            public OutputPointValueExpression(Part part, string outputName)
            {
                this.part = part;
                this.outputName = outputName;
            }

            public OutputPointValueExpression(string partName, string outputName)
            {
                this.partName = partName;
                this.outputName = outputName;
            }

            /// <summary>
            /// The part found is stored in a field on the first successful resolution. After that,
            /// the container argument is no longer used to find the part. A null result is not
            /// stored, so the lookup is retried on the next call.
            /// </summary>
            public override ConnectionPoint GetValuePoint(ComputingPart container)
            {
                string name = null;
                if (part == null)
                {
                    if (partE != null)
                    {
                        part = partE.GetPart(container);
                        name = partE.Signature;
                    }
                    else
                    {
                        part = container.GetPart(partName);
                        name = partName;
                    }
                }

                // When the part is missing, the point falls back to a container point named like
                // "chart1.Series". A PartExpression built from a signature always takes this path,
                // using its signature as the name.
                if (part == null)
                    return container.GetOrCreatePoint(name + "." + outputName);

                ConnectionPoint outputPoint = part.OutputPoint(outputName);
                if (outputPoint != null)
                    return outputPoint;
                throw new Exception("Cannot get output point '" + outputName + 
                                              " ' in " + this.Signature + "'.");
            }

            public override string Signature
            {
                get
                {
                    // The name source is chosen in this order: PartExpression signature, then the
                    // part's Id, then the part name, then an empty string. Output "Value" of part
                    // "x" gives "x.Value".
                    string name = partE != null ? partE.Signature : part != null ? part.Id : partName != null ? partName : "";
                    return name + "." + outputName;
                }
            }
        }

        private class InputPointValueExpression : ValueExpression
        {
            private ConnectionPoint inputPoint;
            private string inputPointName;

            /// <summary>
            /// Creates a constant the same way ConstantValueExpression does, but immediately, in
            /// the given part, and with no caching in the expression.
            /// </summary>
            public static ValueExpression FromValue(ComputingPart part, object val)
            {
                string name = val == null ? "=null" : "=" + val.ToString(); 
                ConnectionPoint cp = part.GetOrCreateInputPoint(name);
                cp.Value = val; 
                return new InputPointValueExpression(cp);
            }

            public InputPointValueExpression(ConnectionPoint inputPoint)
            {
                this.inputPoint = inputPoint;
            }

            public InputPointValueExpression(string inputPointName)
            {
                this.inputPointName = inputPointName;
            }

            /// <summary>
            /// A point given at construction is returned whatever the container is. A name is
            /// looked up, or created, in the container on every call.
            /// </summary>
            public override ConnectionPoint GetValuePoint(ComputingPart container)
            {
                ConnectionPoint result;
                if (this.inputPoint != null)
                    result = inputPoint;
                else
                    result = container.GetOrCreateInputPoint(inputPointName);

                if(result != null)
                    return result;
                // Reached only when the container's GetOrCreateInputPoint returns null.
                throw new Exception("Cannot create value point for '" + Signature + "'.");
            }

            public override string Signature
            {
                get
                {
                    if (this.inputPoint != null)
                        return inputPoint.Id;
                    if (this.inputPointName != null)
                        return inputPointName;
                    return "";
                }
            }
        }
    
        //--------------------------------
        private class ConstantValueExpression : ValueExpression
        {
            private string signature;
            private object value;
            private ConnectionPoint point;

            public ConstantValueExpression(object value)
            {
                this.value = value;
                CreateSignature();
            }

            /// <summary>
            /// Signature examples: null gives "=null", 5 gives "=5". A list {"a","b"} gives
            /// "(a,b)", with no "=" prefix, and an empty list gives "()". Constants whose signature
            /// text matches resolve to the same container input point.
            /// </summary>
            private void CreateSignature()
            {
                if (value == null)
                {
                    this.signature = "=null";
                    return;
                }
                
                signature = "="+value.ToString();
                if (value is IList<string>)
                {
                    var list = value as IList<string>;
                    if (list != null)
                    {
                        signature = "(";
                        foreach (var str in list)
                            signature += str + ",";
                        this.signature = signature.TrimEnd(',') + ")";
                    }
                }
            }

            public override ConnectionPoint GetValuePoint(ComputingPart container)
            {
                // The point is created and given its value only once. Later calls return that same
                // point, even when a different container is passed.
                if (point == null)
                {
                    this.point = container.GetOrCreateInputPoint(signature);
                    point.Value = value;
                }
                return point;
            }

            public override string Signature
            {
                get { return signature; }
            }
        }
    }
}
