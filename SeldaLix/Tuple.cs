using System;

namespace SeldaLix
{
    /// <summary>
    /// Contains a pair of objects in a Tuple.
    /// 
    /// Remember to name the parameters as item1 and item2 if you want your caller to look nice!
    /// 
    /// for example:
    /// var t = new Tuple<string, string>(item1: "a", item2: "b");
    /// </summary>
    /// <typeparam name="T1"></typeparam>
    /// <typeparam name="T2"></typeparam>
    public class Tuple<T1,T2>
    {
        /// <summary>
        /// Leaves both items at their defaults, such as null for reference types, until they are
        /// set.
        /// </summary>
        public Tuple() { }
        public Tuple(T1 item1, T2 item2)
        {
            Item1 = item1;
            Item2 = item2;
        }

        /// <summary>
        /// Items stay settable, and without an Equals override two tuples with equal items still
        /// compare unequal.
        /// </summary>
        public T1 Item1 { get; set; }
        public T2 Item2 { get; set; }
    }
}
