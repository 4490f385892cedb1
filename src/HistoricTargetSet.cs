/*
 * Wraps a TargetSet with an undo stack of BSON snapshots. DropWithLogic, Add and AddTableRow (by
 * default) first push a serialized snapshot of the outer target set and then change the set. Undo
 * pops the latest snapshot and rebuilds the set from it. Clear empties both the stack and the set.
 */
using MongoDB.Bson;
using System.Collections.Generic;

namespace MelvaVex
{
    public class HistoricTargetSet
    {
        TargetSet dataSet = new TargetSet();
        /// <summary>
        /// Snapshots, oldest first; the last element is the most recent.
        /// </summary>
        List<BsonDocument> _memory = new List<BsonDocument>();       

        public HistoricTargetSet(BsonDocument asBsonDocument)
        {
            // A null document gives an empty set, which matches Serialize returning null for an
            // empty set.
            if (asBsonDocument != null)
            {
                dataSet = new TargetSet(asBsonDocument);
            }
            else
            {
                dataSet = new TargetSet();
            }
        }

        public HistoricTargetSet()
        {
        }

        private void Remember()
        {

           
            // Taken before each change, so Undo can restore the state from just before it.
            _memory.Add(this.dataSet.BuildOuterTargetSet().Serialize());
        }

        public int MemoryDepth()
        {
            return _memory.Count;
        }

        public void Undo()
        {
            // Undo with no snapshots does nothing.
            if (_memory.Count > 0)
            {
                // With three snapshots, index 2 is restored and removed, leaving a depth of two.
                var u = _memory.Count - 1;

                dataSet = new TargetSet(_memory[u]);

                _memory.RemoveAt(u);
          

            }

        }

        internal bool IsEmpty()
        {
            return this.dataSet.IsEmpty();
        }

        internal TargetSet BuildOuterTargetSet()
        {
            return this.dataSet.BuildOuterTargetSet();
        }

        internal TargetSet GetTargetSet()
        {
            return this.dataSet;
        }

        internal int CountRows()
        {
            return dataSet.CountRows();
        }

        internal void Clear()
        {
            this._memory.Clear();
            this.dataSet.Reset();


        }

        internal void DropWithLogic(string v)
        {
            Remember();
            this.dataSet.DropWithLogic(v);
        }

        internal void Add(SEntry st)
        {
            Remember();
            this.dataSet.Add(st);
        }

        internal BsonDocument Serialize()
        {
            var dataSet = this.GetTargetSet();

            if (dataSet != null && !dataSet.IsEmpty())
            {
                return dataSet.Serialize();
            }
            else
            {

                return null;
            }
        }

        internal void AddTableRow(string logic, string table, bool remember=true)
        {
            // Passing false pushes no snapshot, so the next Undo also discards this row along with
            // the change before it.
            if (remember==true) {
                Remember();
            }
            this.dataSet.AddTableRow(logic, table);
        }

        internal string GetAsText()
        {
            return this.dataSet.GetAsString(0);
        }

        internal string GetAsString(int v)
        {
            return this.dataSet.GetAsString(v);
        }
    }
}
