using System.Collections.Generic;

namespace MelvaVex.CustomControls
{
    /// <summary>
    /// The rows of a scratch data set, as the scratch grid adds them.
    /// </summary>
    public static class TelerikScratchControl
    {
        /// <summary>
        /// Asks for the condition on the dragged field (operator and values, in the row dialog)
        /// and adds it to the set as a field row with the logic chosen there.
        /// </summary>
        public static void AddRowFromDroppedField(TargetSet ts)
        {
            GlobalDrag.DraggedField dragged = GlobalDrag.AsField();
            RField field = dragged != null ? dragged.FieldObject : null;
            if (ts == null || field == null)
                return;
            AddTSRow3 dlg = new AddTSRow3(field);
            dlg.Owner = MainWindow.main;
            dlg.ShowDialog();
            if (!dlg.added)
                return;
            SEntry row = new SEntry(string.IsNullOrEmpty(dlg.logic) ? "and" : dlg.logic, STYPE.FIELD, FieldEntry.Create(dlg.entity ?? field.GetExtendedName()));
            row.op = dlg.op;
            row.values = dlg.values ?? new List<string>();
            ts.Add(row);
        }
    }
}
