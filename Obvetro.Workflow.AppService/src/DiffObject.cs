/*
 * Holds a pair of untyped source and destination objects, tagged with a kind of difference and a
 * kind of object, plus a dependency count that starts at zero; the class only stores these values
 * and checks nothing.
 */
namespace Obvetro.Workflow.AppService
{
    public class DiffObject
    {
        /// <summary>
        /// Source and Destination are typed object, so readers must cast them back to whatever type
        /// was stored.
        /// </summary>
        private object _source;
        private object _destination;
        private DiffType _difftype;
        private DiffObjectType _diffobjtype;
        private int _dependencycnt = 0;

        public object Source
        {
            get { return _source; }
            set { _source = value; }
        }
        public object Destination
        {
            get { return _destination; }
            set { _destination = value; }
        }
        public DiffType DiffType
        {
            get { return _difftype; }
            set { _difftype = value; }
        }
        public DiffObjectType DiffObjectType
        {
            get { return _diffobjtype; }
            set { _diffobjtype = value; }
        }
        public int DependencyCnt
        {
            get { return _dependencycnt; }
            set { _dependencycnt = value; }
        }
    }
}
