/*
 * Wraps a Function instance as a graph Part. The Function becomes the part's target, and its
 * connection points are built from the target's properties. Each point gets a readable unique Id
 * from a per-function-type counter. The Signature starts empty and is assigned by whoever creates
 * the point, so that identical call expressions can find and reuse it.
 */
using System;
using System.Collections.Generic;

using Parts;
using Velrania.Data;

namespace Velrania.Parts
{
    public class FunctionPoint : Part, IPartWithSignature
    { 
        public string Signature { get; set; }

        public string FunctionName
        {
            get
            {
                return function.GetType().Name;
            }
        }

        public FunctionPoint(Function function)
        {
            // An empty signature means no call expression will match this point until a real
            // signature is assigned.
            this.Signature = "";
            this.function = function;
            this.Target = function;
            // The points must exist before the Id is set, because they are built from the target's
            // properties, not from the Id.
            AddConnectionPointsFromTargetProperties();
            this.Id = function.GetType().Name;
            // The counter is static and shared by every FunctionPoint, and it is never reset. The
            // first Sum becomes "Sum01", the second "Sum02". After 99 the format widens, giving
            // "Sum100".
            int count = 0;
            countByName.TryGetValue(Id, out count);
            count++;
            countByName[Id] = count;
            Id += count.ToString("00");
        }

        public override string ToString()
        {
            return "'" + Id + "' FunctionPoint(" + FunctionName + ")";
        }

        internal void Dump(string indent)
        {
            bool firstInput = false;
            string lines = indent + "    ";
            foreach (var input in Inputs)
            {
                if (!firstInput)
                {
                    lines += "  ";
                    firstInput = true;
                }
                Console.WriteLine(lines + input.Id);
            }

            firstInput = false;
            lines = indent + "    ";
            foreach (var output in Outputs)
            {
                string line = "";
                if (!firstInput)
                {
                    lines += "  ";
                    firstInput = true;
                }
                line = lines + output.Id + " --> ";
                // Lists the destination point of each connection leaving this output, separated by
                // commas.
                foreach (var connection in output.Connections)
                {
                    line += connection.DestinationPoint.ToString() + ",";
                }
                line = line.TrimEnd(',');
                Console.WriteLine(line);
            }
        }

        //---------------------------------------
        static Dictionary<string, int>                countByName     = new Dictionary<string, int>();

        //---------------------------------------
        Function function;
    }
}
