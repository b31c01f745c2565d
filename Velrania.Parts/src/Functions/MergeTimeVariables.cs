/*
 * Joins two inputs into one array, where each input is either a single time-dependent series or an
 * array of them. Evaluate runs only when both inputs are defined. GetList turns each input into an
 * array, and the result holds Var1's series first, then Var2's.
 */
using System;
using Velrania;
using Velrania.Parts;
using ComponentArt.Win.DataVisualization.Data;
using ComponentArt.Win.DataVisualization.Common;

namespace Velrania.Functions
{
    public class MergeTimeVariables: Function
    {
        [InputProperty]
        public Object Var1
        {
            set;
            get;
        }

        [InputProperty]
        public Object Var2
        {
            set;
            get;
        }

        public override void Evaluate()
        {
            if (IsDefined(Var1) && IsDefined(Var2))
            {
                TimeDependentVariable[] list1 = GetList(Var1);
                TimeDependentVariable[] list2 = GetList(Var2);
                // For example, a single series and an array of 3 give a new array of 4, with the
                // single series at index 0.
                var result = new TimeDependentVariable[list1.Length + list2.Length];
                for(int i = 0; i < list1.Length; i++)
                {
                    result[i] = list1[i];
                }
                for (int i = 0; i < list2.Length; i++)
                {
                    result[i + list1.Length] = list2[i];
                }
                Value = result;
            }
        }

        /// <summary>
        /// A single series becomes a one-element array, and an array is returned as it is. Any
        /// other value, including null, counts as an empty array, so it adds nothing instead of
        /// causing a failure.
        /// </summary>
        private TimeDependentVariable[] GetList(Object tdv)
        {
            if (tdv is TimeDependentVariable)
            {
                return new TimeDependentVariable[] { tdv as TimeDependentVariable }; 
            }
            else if(tdv is TimeDependentVariable[])
            {
                return tdv as TimeDependentVariable[];
            }
            return new TimeDependentVariable[0];
        }

    }
}
