/*
 * Two- and three-item holders with public mutable fields, so items can be reassigned after
 * construction, unlike System.Tuple.
 */
namespace MileRa.DataModel
{

    public class Edituple<T1, T2>
    {
        public T1 Item1;
        public T2 Item2;
        public Edituple(T1 t1, T2 t2)
        {
            Item1 = t1; Item2 = t2;
        }
    }
    public class Edituple<T1, T2, T3>
    {
        public T1 Item1;
        public T2 Item2;
        public T3 Item3;
        public Edituple(T1 t1, T2 t2, T3 t3)
        {
            Item1 = t1; Item2 = t2; Item3 = t3;
        }
    }

}
