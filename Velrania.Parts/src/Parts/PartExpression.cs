/*
 * Describes how to find or build a Part inside a ComputingPart container: a fixed part, a part
 * looked up by name, a function call, or a bare signature. Every expression carries a Signature
 * string. Function-call signatures are compared against the container's existing parts, so the
 * same call text resolves to one shared FunctionPoint instead of a new one each time. The
 * constructor is private, so the nested classes are the only variants, and instances are obtained
 * through the static factories.
 */
using Parts;
using System;
using System.Linq;

namespace Velrania.Parts
{
    /// <summary>
    /// An evaluation of this expression, from with a computing part context, will 
    /// return a part based on a part's name or sign, or a function signature.
    /// </summary>
    public abstract class PartExpression
    {
        /// <summary>
        /// May return null: the signature-only variant always does, and a name lookup may find
        /// nothing.
        /// </summary>
        public abstract Part GetPart(ComputingPart container);

        //----------------------------
        private PartExpression()
        {
        }
        //----------------------------
        public static PartExpression FromSignature(string signature)
        {
            return new PartExpressionFromSignature(signature);
        }

        public static PartExpression FromPart(string partName)
        {
            return new PartExpressionFromPart(partName);
        }

        public static PartExpression FromPart(Part part)
        {
            return new PartExpressionFromPart(part);
        }

        public static PartExpression FromFunction(string name, params ValueExpression[] argExpressions)
        {
            return new PartExpressionFromFunction(name, argExpressions);
        }
        //--------------------------------
        private class PartExpressionFromPart : PartExpression
        {
            private Part part;
            private string partName;

            public PartExpressionFromPart(Part part)
            {
                this.part = part;
                this.Signature = part.Id;
            }


            public PartExpressionFromPart(string partName)
            {
                this.partName = partName;
                this.Signature = partName;
            }

            /// <summary>
            /// A part supplied directly takes precedence. Otherwise the name is looked up again in
            /// the given container on every call.
            /// </summary>
            public override Part GetPart(ComputingPart container)
            {
                if(this.part != null)
                    return this.part;
                return container.GetPart(partName);
            }
        }

        private class PartExpressionFromFunction : PartExpression
        {
            private string              functionName;
            private ValueExpression[]   arguments;

            public PartExpressionFromFunction(string functionName, params ValueExpression[] arguments)
            {
                this.functionName = functionName;
                this.arguments = arguments;
                CreateSignature();
            }

            public override Part GetPart(ComputingPart container)
            {
                string signature = this.Signature;

                // Reuse before building: for example, "Sum(a.Value,=2)" resolved twice yields the
                // same FunctionPoint.
                foreach (var part in container.Parts)
                {
                    if (part is IPartWithSignature && (part as IPartWithSignature).Signature == signature)
                        return part;
                }

                // The call name is resolved to a Function instance by the container. An unknown
                // name stops the build with an exception.
                Function f = container.GetFunction(functionName);
                Utils.Assert(f != null, "Unknown function '" + functionName + "'.");

                FunctionPoint fp = new FunctionPoint(f);
                // The count is checked after the FunctionPoint is constructed, so a mismatch has
                // already advanced that type's Id counter.
                Utils.Assert(fp.Inputs.Count() == arguments.Length, "Number of arguments in '" + this.Signature +"' does not comply with number of arguments of function '" + f.Signature + "'.");

                // Arguments are wired by position to fp.Inputs[i], matching the order of the
                // function's input points. An argument whose value point is null leaves that input
                // unconnected.
                for (int i = 0; i < arguments.Length; ++i)
                {
                    ConnectionPoint cp = arguments[i].GetValuePoint(container);
                    if (cp != null)
                        cp.ConnectToDestination(container, fp.Inputs[i]);
                }

                // The signature is set before the point is added, so later resolutions of the same
                // call text find it in the search above.
                fp.Signature = this.Signature;
                container.AddFunctionPoint(fp);
                return fp;
            }

            private void CreateSignature()
            {
                // A function named "Sum" with arguments "a.Value" and "=2" gets the signature
                // "Sum(a.Value,=2)". With no arguments it gets "Sum()".
                string signature = this.functionName + "(";
                foreach (var a in this.arguments)
                    signature += a.Signature + ",";
                this.Signature = signature.TrimEnd(',') + ")";
            }
        }

        private class PartExpressionFromSignature : PartExpression
        {
            private string signature;

            public PartExpressionFromSignature(string signature)
            {
                this.signature = signature;
                this.Signature = signature;
            }


            public override Part GetPart(ComputingPart container)
            {
                // Always null. An OutputPointValueExpression built on this variant therefore falls
                // back to a container point named "signature.output".
                return null;
            }
        }

        public string Signature { get; protected set; }
    }
}
