/*
 * Holds the UI's one drag-and-drop payload in static fields and lets drop targets inspect or
 * convert it. A drag source calls SetDraggedObject with its form, a DraggedObject subclass and
 * optionally an owner. Drop handlers then test the payload's kind with the Is… methods, read it
 * with the As… methods, or ask GrabTargetSet for a serialized BSON target set. A Scratch3Control
 * form with no dragged object counts as a target set built from that control's dataset. The
 * Translate… methods and ForceDraggedFlagToTargetSet replace the stored payload but keep the form.
 */
using MongoDB.Bson;
using Org.BouncyCastle.Utilities;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Runtime.ConstrainedExecution;
using System.Security.AccessControl;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Security.RightsManagement;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using static MelvaVex.GlobalDrag;
using static MelvaVex.MainWindow;

namespace MelvaVex
{
    class GlobalDrag
    {
        /// <summary>
        /// Shared by every caller. SetDraggedObject writes all three fields, while Clear resets
        /// only the form and the object.
        /// </summary>
        public static Object draggedForm = null;
        public static DraggedObject draggedObject = null;
                public static Object draggedOwner = null;
       

        /// <summary>
        /// Reads the flag of the dragged field's RField and returns false when there is no field or
        /// no RField was found. AsField is called up to three times here, and for a
        /// DraggedTargetSet each call builds a new DraggedField with its own database lookup.
        /// </summary>
        static internal bool IsFlagFieldField()
        {
            if(AsField()!=null && AsField().FieldObject != null)
            return (AsField().FieldObject.flag);

            
            return false;
        }
        
        public static DraggedObject     GetDraggedObject() { return draggedObject; }
        public static Object            GetDraggedForm() { return draggedForm; }
        public static DraggedValue      AsDiscrete() { return (DraggedValue)draggedObject; }
        /// <summary>
        /// A DraggedTargetSet is turned into a new DraggedField using its Table and its Name as the
        /// field name, whatever its isDynamicField value. Payloads of any kind other than
        /// DraggedField or DraggedTargetSet give null, and an exception during construction or
        /// lookup also yields null.
        /// </summary>
        public static DraggedField      AsField()
        {
            try
            {
                if (draggedObject != null)
                {
                    // This is an exact type comparison, so a subclass of DraggedTargetSet would
                    // not take this branch.
                    if(draggedObject.GetType() == typeof (DraggedTargetSet))
                    return new DraggedField(((DraggedTargetSet)draggedObject).Table, ((DraggedTargetSet)draggedObject).Name);

                }

                return draggedObject as DraggedField;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Expects draggedObject to be non-null, since GetType is called on it directly. It returns
        /// the payload's own list, not a copy.
        /// </summary>
        public static List<string>      AsFieldList()
        {
            if (draggedObject.GetType() == typeof(DraggedFieldList))
                return ((DraggedFieldList)draggedObject).fields;

            return null;
        }
        public static DraggedFieldList     AsDraggedFieldList() { return draggedObject as DraggedFieldList; }
        public static DraggedTable      AsTable() { return draggedObject is DraggedTable ? (draggedObject as DraggedTable) : null;  }
        /// <summary>
        /// A Scratch3Control source with no dragged object wins, and a new DraggedTargetSet is
        /// built from its dataset. Otherwise draggedObject must be non-null, and the stored
        /// instance itself is returned.
        /// </summary>
        public static DraggedTargetSet  AsTargetSet()
        {
            if(IsDataSetSourceForm())
            {
                if (draggedForm is Scratch3Control)
                    return new DraggedTargetSet(((Scratch3Control)draggedForm).GetDataset());
            }
            
            if (draggedObject.GetType() == typeof(DraggedTargetSet))
                return (DraggedTargetSet)draggedObject;

            return null;
        }
        public static DraggedValueAndField AsDraggedValueAndField() { return draggedObject as DraggedValueAndField; }
        
        /// <summary>
        /// Because _draggedOwner defaults to null, any call that omits it also clears the previous
        /// owner.
        /// </summary>
        public static void SetDraggedObject(Object form,  DraggedObject dragged, Object _draggedOwner = null)
        {
            draggedOwner = _draggedOwner;
            draggedForm = form;
            draggedObject = dragged;
        }
        public static void SetDraggedObject(Object form) { SetDraggedObject(form, null); }
        internal static bool IsDiscrete()
        {
            return draggedObject != null && draggedObject.GetType() == typeof(DraggedValue);
            
        }
        /// <summary>
        /// Also true for a Scratch3Control source with no payload, matching AsTargetSet. A dynamic
        /// DraggedTargetSet makes both this and IsField true.
        /// </summary>
        internal static bool IsTargetSet()
        {
            if (IsDataSetSourceForm())
                return true;
                
            return draggedObject != null && draggedObject.GetType() == typeof(DraggedTargetSet);
        }
        internal static bool IsTable()
        {
            return draggedObject != null && draggedObject.GetType() == typeof(DraggedTable);
        }
        internal static bool IsTargetSetAndField()
        {
            return draggedObject != null && draggedObject.GetType() == typeof(DraggedValueAndField);
        }
        /// <summary>
        /// A DraggedTargetSet counts as a field only when it was created with isDynamicField set.
        /// </summary>
        internal static bool IsField()
        {
            if (draggedObject != null)
            {
                if(draggedObject.GetType() == typeof(DraggedField))
                    return true;

                if (draggedObject.GetType() == typeof(DraggedTargetSet))
                    return ((DraggedTargetSet)draggedObject).isDynamicField;
            }

            return false;
        }
        /// <summary>
        /// The nested ifs mean this is true only when no object is dragged and the form is a
        /// Scratch3Control.
        /// </summary>
        internal static bool IsDataSetSourceForm()
        {
            if(draggedObject == null)
            if(draggedForm is Scratch3Control)return true;

            return false;
        }
        internal static bool IsFieldList()
        {
            if (draggedObject != null && draggedObject.GetType() == typeof(DraggedFieldList))
                return true;

            return false;
        }

        internal static Object GetForm() { return draggedForm; }

        /// <summary>
        /// Each subclass shown that reports false from SupportsTargetSet returns null from
        /// GrabTargetSet, so callers should check SupportsTargetSet first.
        /// </summary>
        public abstract class DraggedObject
        {
            public abstract bool SupportsTargetSet();
            public abstract bool SupportsValueAndField();
            public abstract BsonDocument GrabTargetSet();
        }

        public class DraggedTable : DraggedObject
        {
            public string   Table { get; set; }
            public RTable TableObject;

            /// <summary>
            /// Resolves TableObject by name through UIStructure.database, with no check that the
            /// database is loaded.
            /// </summary>
            public DraggedTable(string table)
            {
                Table = table;
                TableObject = UIStructure.database.FindTable(Table);

            }
            
            /// <summary>
            /// The tree item's Tag must be an RTable. Otherwise both Table and TableObject stay
            /// null.
            /// </summary>
            public DraggedTable(TreeViewItem item)
            {
                if (item != null)
                {
                    TableObject = item.Tag as RTable;
                    if (TableObject != null)
                    {
                        Table = TableObject.name;
                    }
                }
            }
            /// <summary>
            /// Builds a target set with a single "or" row for the whole table.
            /// </summary>
            internal BsonDocument AsTargetSet()
            {
                TargetSet t = new TargetSet();
                t.AddTableRow("or", Table);
                return t.Serialize();
            }
            public override bool SupportsTargetSet() { return true; }
            public override bool SupportsValueAndField() { return false; }
            public override BsonDocument GrabTargetSet() { return AsTargetSet(); }
        }

        public class DraggedField : DraggedObject
        {
            public string       Table { get; set; }
            public string Field { get; set; }
            public RField FieldObject { get; set; }
            /// <summary>
            /// FieldObject stays null when there is no database, the table is unknown, or the field
            /// is not found in it.
            /// </summary>
            public DraggedField(string table, string field)
            {
                Table = table;
                Field = field;
               
                
                if(UIStructure.database != null)
                {
                    RTable t = UIStructure.database.FindTable(table);
                    if (t != null)
                    {
                        FieldObject = t.FindField(field);
                    }
                }
            }
            /// <summary>
            /// The item's Tag must be an RField, and Table is taken from the field's owning table.
            /// Any other Tag leaves all properties null.
            /// </summary>
            public DraggedField(TreeViewItem item)
            {
                if (item != null)
                {
                    FieldObject = item.Tag as RField;
                    
                    if (FieldObject != null)
                    {
                        FieldObject = item.Tag as RField;
                        Field = FieldObject.name;
                        Table = FieldObject.table.name;
                    }
                }

            }




            public DraggedField(RField field)
            {
                if (field != null)
                {

                    FieldObject = field;
                    Table = field.table.name;
                    Field = field.name;
                    
                    
                    
                }

            }
            /// <summary>
            /// For example, Table "orders" and Field "id" give "orders.id", while a null or empty
            /// Table gives just "id".
            /// </summary>
            internal string GetExtendedName()
            {
                if (Table != null && Table != "")
                    return Table + "."+Field;
                else
                    return Field;
            }
            /// <summary>
            /// Falls back to a fresh database lookup each time, without storing the result in
            /// FieldObject.
            /// </summary>
            internal RField GetField()
            {
                if (FieldObject != null)
                    return FieldObject;

                if(UIStructure.database != null)
                {
                    if(Table != null && Field != null)
                    {
                        RTable t = UIStructure.database.FindTable(Table);
                        if (t != null)
                            return t.FindField(Field);
                    }
                }
                return null;
            }
            internal string GetShortName()
            {
                return Field;
            }
            public override bool SupportsTargetSet() { return false; }
            public override bool SupportsValueAndField() { return false; }
            public override BsonDocument GrabTargetSet() { return null; }
        }
        public class DraggedValue : DraggedObject
        {
            public string       Table { get; set; }
            public string       Field { get; set; }
            public string       Value { get; set; }
            internal Set        set;
            public string givenName { get; internal set; }
            public DraggedValue(string table, string field, string value)
            {
                Table = table; Field = field; Value = value;

            }
            /// <summary>
            /// Expects a three-level tree: the value item, then a parent field-group item whose Tag
            /// gives the field name, then a grandparent item whose Tag is the RTable. Any cast or
            /// null failure is swallowed, which can leave some or all properties null.
            /// </summary>
            public DraggedValue(TreeViewItem item)
            {
                try
                {
                    TreeViewItem Fieldgroup = (TreeViewItem)item.Parent;
                    TreeViewItem TableItem = (TreeViewItem)Fieldgroup.Parent;

                    Table = ((RTable)TableItem.Tag).name;
                    Field = Fieldgroup.Tag.ToString();
                    Value = item.Header.ToString();
                }
                catch
                {
                }
            }
            /// <summary>
            /// For example, Table "orders", Field "status" and Value "open" give one "or" statement
            /// on "orders.status" = "open".
            /// </summary>
            internal BsonDocument AsTargetSet()
            {
                TargetSet Set = new TargetSet();
                Set.AddStatement("or", FieldEntry.Create(Table + "." + Field), "=", Value);
                return Set.Serialize();
            }
            public override bool SupportsTargetSet() { return true; }
            public override BsonDocument GrabTargetSet() { return AsTargetSet(); }
            public override bool SupportsValueAndField() { return false; }
        }
        /// <summary>
        /// Produces the same target set as DraggedValue but also carries the Set. It reports
        /// SupportsValueAndField as true, so a drop target can convert it with
        /// TranslateToDraggedValue or TranslateToDraggedField.
        /// </summary>
        public class DraggedValueAndField : DraggedObject
        {
            public string       Table { get; set; }
            public string       Field { get; set; }
            public string       Value { get; set; }
            public Set          set;
            public DraggedValueAndField(string table, string field, string value, Set _set)
            {
                Table = table; Field = field; Value = value; set = _set;
            }
            internal BsonDocument AsTargetSet()
            {
                TargetSet Set = new TargetSet();
                Set.AddStatement("or", FieldEntry.Create(Table + "." + Field), "=", Value);
                return Set.Serialize();
            }
            public override bool SupportsTargetSet() { return true; }
            public override BsonDocument GrabTargetSet() { return AsTargetSet(); }
            public override bool SupportsValueAndField() { return true; }

        }
        public class DraggedReport : DraggedObject
        {
            public Report    report;

            public DraggedReport(Report r)
            {
                report = r;
            }
            
            public override bool SupportsTargetSet() { return false; }
            public override BsonDocument GrabTargetSet() { return null; }
            public override bool SupportsValueAndField() { return false; }
        }

        public class DraggedTargetCollection : DraggedObject
        {
            public BsonDocument collection;


            /// <summary>
            /// Expects collection["dataSets"] to be an array of documents, each with a "dataSet"
            /// document and a "name". The name is written into each nested dataSet document, which
            /// changes the stored collection itself. A missing key or wrong type stops the loop,
            /// but entries already added are still returned.
            /// </summary>
            public BsonArray AsArrayOfDataSets()
            {
                BsonArray ret = new BsonArray();
                if (collection != null)
                {
                    try
                    {
                        BsonArray sets = collection["dataSets"].AsBsonArray;
                        foreach (BsonDocument d in sets)
                        {
                            BsonDocument targetSet = d["dataSet"].AsBsonDocument;
                            targetSet["name"] = d["name"];
                            ret.Add(targetSet);
                        }
                    }
                    catch
                    {

                    }
                }
                return ret;

            }

            public DraggedTargetCollection(BsonDocument doc)
            {
                collection = doc;
            }

            public override BsonDocument GrabTargetSet() { return null; }
            public override bool SupportsTargetSet() { return false; }
            public override bool SupportsValueAndField() { return false; }
        }

        public class DraggedTargetSet : DraggedObject
        { 
            public String Name { get; set; }
            public BsonDocument TargetSet { get; set; }
            public string Table { get; }
            public String givenName = "";
            public bool isDynamicField = false;

            public DraggedTargetSet(String table, String name, BsonDocument targetSet,bool _isDynamicField = false)
            {
                Table = table;
                Name = name;
                TargetSet = targetSet;
                isDynamicField = _isDynamicField;
            }
            /// <summary>
            /// The table is resolved from the TargetSet through GetResoveTable, and givenName comes
            /// from its setName.
            /// </summary>
            public DraggedTargetSet(TargetSet tag)
            {
                this.Table = tag.GetResoveTable();
                this.TargetSet = tag.Serialize();
                this.Name = tag.name;
                isDynamicField = false;
                givenName = tag.setName;
            }
            /// <summary>
            /// Wraps the single entry as {logic: "or", set: [entry]} and resolves the table from
            /// that document.
            /// </summary>
            public DraggedTargetSet(SEntry tag)
            {
                this.TargetSet = new BsonDocument();
                this.TargetSet["logic"] = "or";
                BsonArray arr = new BsonArray();
                arr.Add(tag.Serialize());
                this.TargetSet["set"] = arr;
                this.Name = "";
                Table = new TargetSet(this.TargetSet).GetResoveTable();
                isDynamicField = false;
            }
            public override BsonDocument GrabTargetSet() { return TargetSet; }

            public override bool SupportsTargetSet() { return true; }
            public override bool SupportsValueAndField() { return isDynamicField; }

            /// <summary>
            /// For example, Table "orders" and givenName "Late" give "orders.Late". An empty
            /// givenName gives "" whatever the table is.
            /// </summary>
            internal string GetExtendedGivenName()
            {
                if (givenName != "")
                    return Table + "." + givenName;
                return "";
            }
        }



        /// <summary>
        /// Keeps the caller's list by reference. Name is not set by this constructor.
        /// </summary>
        internal class DraggedFieldList : DraggedObject
        {
            public DraggedFieldList(List<string> fields)
        {
            this.fields = fields;
        }

        public string Name { get; internal set; }
            public override BsonDocument GrabTargetSet() { return null; }

            public override bool SupportsTargetSet() { return false; }
            public override bool SupportsValueAndField() { return false; }

            public List<string> fields;
        }


        /// <summary>
        /// Checks the same two sources, in the same order, as GrabTargetSet below.
        /// </summary>
        internal static bool SupportsTargetSet()
        {
            if (IsDataSetSourceForm())
                return true;

            return draggedObject != null && draggedObject.SupportsTargetSet();
        }
        /// <summary>
        /// Serializes the Scratch3Control's dataset when no object is dragged. Otherwise it defers
        /// to the payload's own GrabTargetSet.
        /// </summary>
        internal static BsonDocument GrabTargetSet()
        {
            if (IsDataSetSourceForm())
            {
                if (draggedForm is Scratch3Control)
                    return ((Scratch3Control)draggedForm).GetDataset().Serialize();
            }


            if (draggedObject != null)
            {
                return draggedObject.GrabTargetSet();
            }
            return null;
        }




        /// <summary>
        /// The current payload must be a DraggedValueAndField with a non-null set, or this throws.
        /// The form is kept, but the owner is reset to null by the two-argument SetDraggedObject
        /// call.
        /// </summary>
        internal static void TranslateToDraggedValue()
        {
            DraggedValueAndField f = AsDraggedValueAndField();
            DraggedValue d = new DraggedValue(f.Table, f.Field, f.Value);
            d.givenName = f.set.Name;
            d.set = f.set;
            SetDraggedObject(GetForm(), d);                                                         
            
        }
        /// <summary>
        /// Drops Value and set, and the new DraggedField looks its RField up again from Table and
        /// Field.
        /// </summary>
        internal static void TranslateToDraggedField()
        {
            DraggedValueAndField f = AsDraggedValueAndField();
            DraggedField d = new DraggedField(f.Table, f.Field);
            SetDraggedObject(GetForm(), d);
        }
        internal static bool IsReport()
        {
            return draggedObject != null && draggedObject.GetType() == typeof(DraggedReport);
        }

        internal static Report GetReport()
        {
           if (IsReport())
                return ((DraggedReport)draggedObject).report;

            return null;
        }

        /// <summary>
        /// draggedOwner is left as it was.
        /// </summary>
        internal static void Clear()
        {
            draggedForm = null;
            draggedObject = null;
        }
        /// <summary>
        /// Turns a dragged flag field into a one-row target set: field = "1", or field = "0" named
        /// "Not &lt;field&gt;" when left Ctrl or left Shift is held at call time. For example,
        /// field "active" dragged with Ctrl held yields the set "Not active". Returns true only
        /// when the payload was replaced, and the owner is reset to null then.
        /// </summary>
        internal static bool ForceDraggedFlagToTargetSet()
        {
            if (IsField())
            {
                RField field = AsField().FieldObject;
                if (field != null && field.flag == true)
                {
                    TargetSet set = new TargetSet();
                    bool notLogic = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.LeftShift);
                    
                    set.AddFieldRow("or", FieldEntry.Create(field.GetExtendedName()), "=", notLogic?"0":"1");
                    set.name = notLogic ? "Not " + field.name:field.name;
                    DraggedTargetSet set1 = new DraggedTargetSet(set);
                    
                    set1.givenName = notLogic ? "Not "+field.name : field.name;
                    SetDraggedObject(draggedForm, set1);
                    return true;
                }
            }
            return false;
        }
    }



}
