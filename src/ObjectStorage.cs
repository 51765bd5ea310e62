using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml.Serialization;

using SCHEMA.Commons.Logging;
using SCHEMA.ST4.Core;
using SCHEMA.ST4.Core.Data;
using SCHEMA.ST4.Core.Exceptions;
using SCHEMA.ST4.Core.Security;
using SCHEMA.ST4.Index.Core.Items;
using SCHEMA.ST4.Server.Host;

namespace SCHEMA.ST4.Index.Core
{
    /// <summary>
    /// Objekt, welches basierend auf einem ItemsInformation-Objekt und dazugehörigen IDataConverter-Objekten das Speichern
    /// und Löschen von Daten übernimmt.
    /// </summary>
    public partial class ObjectStorage
    {
        private ItemsInformation information;

        /// <summary>
        /// Konstruktor, in welchem das zugrundeliegende ItemsInformation-Objekt gesetzt wird.
        /// </summary>
        /// <param name="information">Zugrundeliegendes ItemsInformation-Objekt.</param>
        public ObjectStorage(ItemsInformation information)
        {
            this.information = information;
        }

        /// <summary>
        /// Interne Hilfsmethode zum Speichern eines Knotens in den passenden Tabellen.
        /// </summary>
        /// <param name="node">Zu speichernder Knoten.</param>
        /// <param name="treePosition">Baumposition, welche auch zu speichern ist.</param>
        /// <param name="linkposition">Linkposition, welche auch zu speichern ist.</param>
        /// <param name="nodeType">Typ des Knotens (Immer am besten auf Table.TYPE_SAVE belassen).</param>
        /// <param name="saveNodeDataValues">Bool, ob auch die höherstufigen Daten ausgehend vom Knoten mit gespeichert werden sollen.</param>
        public void SaveNode(Node node, string treePosition, string linkposition, char nodeType, bool saveNodeDataValues)
        {
            // 1) Speichern des CreationVersions des Nodes
            SaveVersionInfo(node.CreationVersion);
            // 2) Speichern des Nodes als solchen
            information.NodeItem.Add(new FullNodeDescription(node, treePosition, linkposition, nodeType));
            // 3) Speichern des DataValues
            if (saveNodeDataValues == true)
            {
                // Order per value: the value row, then its node relation, then its primitives. The
                // value is saved with saveRelation false because the next call records the
                // relation.
                foreach (DataValue dValue in node.DataValues)
                {
                    // link is null here, so even link-owned values of the node go to the node data
                    // value table.
                    SaveDataValue(dValue, null, null, false);
                    SaveNodeDataValueRelation(dValue, node);
                    foreach (ValuePrimitive vPrim in dValue.ValuePrimitives)
                    {
                        SaveOrUpdateValuePrimitive(vPrim, dValue, null, null, null, false);
                    }
                }
            }
           
        }
        
        /// <summary>
        /// Interne Hilfsmethode zum Speichern eines DataValues. Es wird der Datentyp des DataValues geprüft, ob es sich um Child bzw. Root DataValues
        /// handelt. Das Finden des entsprechenden Converters geschieht anhand dieser Prüfung, ob Link-/NodeConverter gebraucht wird.
        /// </summary>
        /// <param name="dataValue">Zu speichernder DataValue.</param>
        /// <param name="item">Zu verwendendes IDataItem. Bei null wird das passende IDataItem selbstständig ermittelt.</param>
        /// <param name="link">Link, worüber der GetType ermittelt wird (ChildDataValue/RootDataValue).</param>
        /// <param name="saveRelation">Wenn true, wird eine Relation zwischen dem übergebenen und dem speichernden Objekt gespeichert.</param>
        public void SaveDataValue(DataValue dataValue, IDataItem item, Link link, bool saveRelation)
        {
            // A caller-supplied item wins over the lookup. If neither exists, only a debug message
            // is written below.
            if (item == null)
                item = information.GetDataItem(dataValue);

            if (item != null)
            {
                try
                {
                    // Only values owned directly by a Link or Node are saved. Values nested in a
                    // ValuePrimitive fall through without saving or logging.
                    if (dataValue.Owner is Link || dataValue.Owner is Node)
                    {
                        // The link argument, not the owner type, decides the table. A link-owned
                        // value passed with link == null is saved as a node data value.
                        if (link == null) // Speichern eines Node-DataValues
                        {
                            item.SaveNodeDataValue(dataValue.Id.GetValue(), dataValue.Class.Id.GetValue(), dataValue.Class.Name);
                            // Relation uses the direct Owner id, which for a link-owned value is
                            // the link id, unlike SaveNodeDataValueRelation, which maps links to
                            // their source node.
                            if (saveRelation == true)
                                item.SaveNodeDataValueRelation(dataValue.Owner.Id.GetValue(), dataValue.Id.GetValue());
                        }
                        else // Speichern eines Link-DataValues
                        {
                            item.SaveLinkDataValue(
                                link.Source.Id.GetValue(),
                                dataValue.Id.GetValue(),
                                dataValue.Class.Id.GetValue(),
                                dataValue.Class.Name,
                                link.Id.GetValue(),
                                link.Class.Id.GetValue(),
                                link.Class.Name
                            );
                        }
                    }
                }
                catch (ObjectIdNotFoundException oEx)
                {
                    Log.Debug(oEx.Message);
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message);
                }
            }
            else
            {
                Log.Debug("DataValue {0} of class {1} with id {2} was not saved, while convertor war not defined.",
                    dataValue.GetType(),
                    dataValue.Class.Name,
                    dataValue.Id.GetValue()
                    );
            }
        }

        /// <summary>
        /// Hilfsmethode zum Speichern der Relation zwischen Knoten und DataValue in der dazugehörigen Tabelle.
        /// </summary>
        /// <param name="dataValue">Zu speichernder DataValue.</param>
        /// <param name="node">Knoten, zu dem der DataValue gehört. Wenn ein leeres (null) Objekt angegeben wird, wird der
        /// zum DataValue gehörende Knoten selbstständig gesucht.</param>
        public void SaveNodeDataValueRelation(DataValue dataValue, Node node)
        {
            DataStorage storage = null;

            // Den DataValue immer, wenn möglich, einem Knoten oder Link zuweisen !!!
            if (node == null)
            {
                DataValue parentDataValue = dataValue;
                // Walks up the ownership chain: a DataValue nested inside a ValuePrimitive takes
                // that primitive's owning DataValue, until a DataStorage is reached or the chain
                // ends with a null value or null owner. The cast assumes every owner that is not a
                // DataStorage is a ValuePrimitive; any other owner type throws
                // InvalidCastException here, outside the try block.
                while (storage == null && parentDataValue != null && parentDataValue.Owner != null)
                {
                    storage = parentDataValue.Owner as DataStorage;
                    if (storage == null)
                        parentDataValue = ((ValuePrimitive)(parentDataValue.Owner)).Owner;
                }

                // A Link is stored against its Source node, so link-owned values still end up
                // related to a node. A DataStorage that is neither Node nor Link is dropped, and
                // no relation is saved.
                if (storage is Node)
                    node = storage as Node;
                else if (storage is Link)
                    node = ((Link)storage).Source;
                else storage = null;
            }
            else
                storage = node;

            // Null here means no owning node was found, either given or by walking up; the value
            // is then skipped without any log entry.
            if (storage != null)
            {
                IDataItem item = information.GetDataItem(dataValue);
                if (item != null)
                {
                    try
                    {
                        item.SaveNodeDataValueRelation(node.Id.GetValue(), dataValue.Id.GetValue());
                    }
                    catch (ObjectIdNotFoundException oEx)
                    {
                        Log.Debug(oEx.Message);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex.Message);
                    }
                }
                else
                {
                    Log.Debug("DataValue {0} of class {1} with id {2} was not saved, while convertor war not defined.",
                        dataValue.GetType(),
                        dataValue.Class.Name,
                        dataValue.Id.GetValue()
                        );
                }
            }
        }
                
        /// <summary>
        /// Interne Hilfsmethode zum Löschen einer ValuePrimitive anhand ihrer Id aus allen ValuePrimitive-Tabellen der Index-DB.
        /// Die Methode geht davon aus, dass eine ValuePrimitive-Id immer eindeutig ist.
        /// </summary>
        /// <param name="valuePrimitiveId">Id der zu löschenden ValuePrimitive.</param>
        public void DeleteValuePrimitive(long valuePrimitiveId)
        {
            // Each data item is asked to delete the id, because the id alone does not tell which
            // table holds it. The sum is only accumulated for id 0 and is never returned.
            int deleted = 0;
            int tempDeleted = 0;
            foreach (IDataItem item in information.DataItems)
            {
                tempDeleted = item.DeleteValuePrimitive(valuePrimitiveId);
                if (valuePrimitiveId == 0)
                    deleted += tempDeleted;
            }
        }

        public void DeleteDataValue(long dataValueId)
        {
            // The delete is sent to every data item, with no lookup of the matching one.
            foreach (IDataItem item in information.DataItems)
            {
                item.DeleteDataValue(dataValueId);
            }
        }

        /// <summary>
        /// Hilfsmethode zum Speichern einer VersionInfo in der dazugehörigen Versioning-Tabelle.
        /// </summary>
        /// <param name="info">Zu speichernde VersionInfo</param>
        public void SaveVersionInfo(VersionInfo info)
        {
            try
            {
                // Failures are logged and swallowed, so SaveNode continues even when the version
                // row could not be written.
                information.VersionItem.Add(info.Number, info.Timestamp, info.Initiator);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Interne Methode, die eine ValuePrimitive und die darin enthaltenen ValuePrimitive-Objekte löscht.
        /// </summary>
        /// <param name="valuePrimitive">Zu löschende ValuePrimitive</param>
        public void DeleteValuePrimitive(ValuePrimitive valuePrimitive)
        {
            // Container primitives such as history, dictionary and selection have no row deleted
            // for themselves. Only the leaf primitives reached by recursion are deleted, each in
            // the table its data item names.
            if (valuePrimitive is HistoryValuePrimitive)
            {
                // For a history, only the primitives of LatestValue are visited; earlier entries
                // are not touched here.
                DataValue value = ((HistoryValuePrimitive)valuePrimitive).LatestValue;
                if (value != null && value.ValuePrimitives != null)
                {
                    foreach (ValuePrimitive val in value.ValuePrimitives)
                    {
                        if (val != null)
                            DeleteValuePrimitive(val);
                    }
                }
            }
            else if (valuePrimitive is DictionaryValuePrimitive)
            {
                foreach (DataValue value in ((DictionaryValuePrimitive)valuePrimitive).Values)
                {
                    if (value != null)
                    {
                        // Unlike the history branch, ValuePrimitives is not checked for null, and
                        // null elements are passed on.
                        foreach (ValuePrimitive val in value.ValuePrimitives)
                        {
                            DeleteValuePrimitive(val);
                        }
                    }
                }
            }
            else if (valuePrimitive is SelectionValuePrimitive)
            {
                foreach (DataValue value in ((SelectionValuePrimitive)valuePrimitive).SelectedItems)
                {
                    if (value != null)
                    {
                        foreach (ValuePrimitive val in value.ValuePrimitives)
                        {
                            DeleteValuePrimitive(val);
                        }
                    }
                }
            }
            else
            {
                // Einzellöschung in der passenden ValuePrimitive-Tabelle.
                IDataItem item = information.GetDataItem(valuePrimitive);
                // A leaf with no matching data item is skipped silently.
                if(item != null)
                    item.DeleteValuePrimitive(valuePrimitive.Id.GetValue());
            }
        }

        /// <summary>
        /// Hilfsmethode, die prüft, ob sich in den Kinderelementen einer ValuePrimitiv (z. B. Selection, History, Dictionary)
        /// ein Verweis auf die übergebene ValuePrimitiv befindet.
        /// </summary>
        /// <param name="valuePrimitive"></param>
        /// <param name="bVp"></param>
        /// <returns>true, falls die beiden Objekte das gleiche sind</returns>
        private bool compareTwoValuePrimitives(ValuePrimitive valuePrimitive, ValuePrimitive bVp)
        {
            bool equal = false;
            // Returns true if bVp appears as a leaf anywhere inside valuePrimitive, or is that
            // leaf itself. The |= keeps looking after a match instead of stopping early.
            if (valuePrimitive is HistoryValuePrimitive)
            {
                DataValue value = ((HistoryValuePrimitive)valuePrimitive).LatestValue;
                if (value != null && value.ValuePrimitives != null)
                {
                    foreach (ValuePrimitive val in value.ValuePrimitives)
                    {
                        if (val != null)
                            equal |= compareTwoValuePrimitives(val, bVp);
                    }
                }
            }
            else if (valuePrimitive is DictionaryValuePrimitive)
            {
                // Iterates the keys and uses the indexer, which gives the same values as the
                // Values loop in DeleteValuePrimitive.
                foreach (string key in ((DictionaryValuePrimitive)valuePrimitive).Keys)
                {
                    DataValue value = ((DictionaryValuePrimitive)valuePrimitive)[key];
                    if (value != null)
                    {
                        foreach (ValuePrimitive val in value.ValuePrimitives)
                        {
                            equal |= compareTwoValuePrimitives(val, bVp);
                        }
                    }
                }
            }
            else if (valuePrimitive is SelectionValuePrimitive)
            {
                foreach (DataValue value in ((SelectionValuePrimitive)valuePrimitive).SelectedItems)
                {
                    if (value != null)
                    {
                        foreach (ValuePrimitive val in value.ValuePrimitives)
                        {
                            equal |= compareTwoValuePrimitives(val, bVp);
                        }
                    }
                }
            }
            else
                equal |= valuePrimitive.Id == bVp.Id;

            return equal;
        }
    }
}
