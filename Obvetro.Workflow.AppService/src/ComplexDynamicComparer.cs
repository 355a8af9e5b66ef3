namespace Obvetro.Workflow.AppService
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;

    /// <summary>
    /// Compares instances of a given type by a nested property path using 
    /// reflection.
    /// </summary>
    /// <typeparam name="T">The type of the objects to compare.</typeparam>
    public sealed class ComplexDynamicComparer<T> : IComparer<T>
    {
        private string[] sortattribs = null;
        private string[] sortproperties = null;
        private string sortdir = null;

        private delegate int CompareMethodInvoker(T x, T y);

        /// <summary>
        /// Initializes a new instance of the 
        /// <see cref="ComplexDynamicComparer&lt;T&gt;"/> class.
        /// </summary>
        /// <param name="orderBy">Dot-separated property path, optionally 
        /// followed by a space and the sort direction.
        /// </param>
        public ComplexDynamicComparer(string orderBy)
        {
            this.Initialize(orderBy);
        }

        /// <summary>
        /// Parses the property path and sort direction used to compare 
        /// instances.
        /// </summary>
        /// <param name="orderBy">Dot-separated property path, optionally 
        /// followed by a space and the sort direction.</param>
        public void Initialize(string orderBy)
        {
            //parse sort ordering
            sortattribs = orderBy.Split(' ');
            // "Contact.Name DESC" gives the path ["Contact", "Name"] and direction "DESC".
            sortproperties = sortattribs[0].Split('.');
            // Without a direction, the sort is ascending. Compare treats any text other than
            // exactly "ASC" as descending, so "asc" sorts descending.
            sortdir = sortattribs.Length > 1 ? sortattribs[1] : "ASC";
        }

        /// <summary>
        /// Compares two instances of <typeparam name="T" />.
        /// </summary>
        /// <param name="x">The first instance.</param>
        /// <param name="y">The second instance.</param>
        /// <returns>Returns a value less than zero if x is less than y, zero 
        /// if x is equal to y, and a value greater than zero if x is greater 
        /// than y.</returns>
        public int Compare(T x, T y)
        {
            object first = (object)x;
            object second = (object)y;

            object firstSorted;
            object secondSorted;

            //get property being sorted
            int num = sortproperties.Length;

            // Each step looks up the property on the runtime type of the current value. x, y and
            // every intermediate value must be non-null.
            for (int i = 0; i < num; i++)
            {
                first = first.GetType().GetProperty(sortproperties[i]).GetValue(first, null);
                second = second.GetType().GetProperty(sortproperties[i]).GetValue(second, null);
            }

            //sort ordering by sorting value
            firstSorted = sortdir == "ASC" ? first : second;
            // Descending swaps the operands instead of negating the result.
            secondSorted = sortdir == "ASC" ? second : first;

            // Only the first value's type is checked, so both values at the end of the path must
            // share that type.
            if (firstSorted == null || secondSorted == null)
            {
                return (firstSorted == null ? 0 : 1) - (secondSorted == null ? 0 : 1);
            }

            if (first.GetType() == typeof(string) || first.GetType() == typeof(string))
            {
                //apply sort order for values
                return ((string)firstSorted).CompareTo((string)secondSorted);
            }

            //apply sort order for integers and enums
            if (first.GetType() == typeof(int) || first.GetType() == typeof(int) || first.GetType().IsEnum == true)
            {
                //apply sort for integers and enums
                return ((int)firstSorted).CompareTo((int)secondSorted);
            }

            // Values of any other type compare as equal.
            return 0;
        }
    }
}
