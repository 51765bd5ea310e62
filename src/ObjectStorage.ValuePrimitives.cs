using System;

using SCHEMA.Commons.Logging;
using SCHEMA.ST4.Core;
using SCHEMA.ST4.Core.Data;
using SCHEMA.ST4.Core.Exceptions;
using SCHEMA.ST4.Index.Core.Items;

namespace SCHEMA.ST4.Index.Core
{
    public partial class ObjectStorage
    {
        /// <summary>
        /// Saves a value primitive, or updates it when the stored one is older. History, dictionary
        /// and selection primitives are not stored themselves: their leaf primitives are, reached by
        /// recursion and related to the same data value.
        /// </summary>
        /// <param name="vp">The value primitive to save.</param>
        /// <param name="dv">The data value it belongs to; null means its owner (for a nested value,
        /// the data value owned by the node or link).</param>
        /// <param name="item">The data item to use; null means the one whose convertor takes the leaf.</param>
        /// <param name="link">The link whose data value it is, or null.</param>
        /// <param name="node">The node whose data value it is, or null.</param>
        /// <param name="saveRelation">If true, a new primitive's data value is also related to its node.</param>
        public void SaveOrUpdateValuePrimitive(ValuePrimitive vp, DataValue dv, IDataItem item, Link link, Node node, bool saveRelation)
        {
            if (vp == null)
                return;
            if (dv == null)
            {
                dv = vp.Owner;
                while (dv != null && dv.Owner is ValuePrimitive)
                    dv = ((ValuePrimitive)dv.Owner).Owner;
            }
            // Values of data classes kept out by the configuration are not saved.
            if (dv != null && !information.IsToSaveDataValue(dv))
                return;

            // A history stands for its latest data value, a dictionary or selection for its data values.
            DataValue[] nested = null;
            if (vp is HistoryValuePrimitive)
                nested = new DataValue[] { ((HistoryValuePrimitive)vp).LatestValue };
            else if (vp is DictionaryValuePrimitive)
                nested = ((DictionaryValuePrimitive)vp).Values;
            else if (vp is SelectionValuePrimitive)
                nested = ((SelectionValuePrimitive)vp).SelectedItems;

            if (nested != null)
            {
                foreach (DataValue value in nested)
                {
                    if (value != null && value.ValuePrimitives != null)
                        foreach (ValuePrimitive val in value.ValuePrimitives)
                            SaveOrUpdateValuePrimitive(val, dv, item, link, node, saveRelation);
                }
            }
            else
            {
                if (item == null)
                    item = information.GetDataItem(vp);
                if (item == null)
                {
                    Log.Debug("ValuePrimitive {0} with id {1} was not saved, while convertor war not defined.",
                        vp.GetType(),
                        vp.Id.GetValue()
                        );
                    return;
                }
                try
                {
                    long id = vp.Id.GetValue();
                    VersionInfo modification = information.GetRealModified(vp);
                    long modified = modification != null ? modification.Number : 0;
                    long stored = item.ContainsValuePrimitive(id);
                    // Same rule as the script import: a new primitive is saved and related, a
                    // stored one is replaced only by a newer modification.
                    if (stored < 0)
                    {
                        VersionInfo creation = vp.CreationVersion ?? (dv != null ? dv.CreationVersion : null);
                        long created = creation != null ? creation.Number : modified;
                        item.SaveValuePrimitive(id, modified, created, item.Convertor.Convert(vp), 0);
                        if (dv != null)
                        {
                            item.SaveDvVpRelation(id, dv.Id.GetValue(), 0);
                            if (saveRelation)
                                SaveNodeDataValueRelation(dv, node != null ? node : (link != null ? link.Source : null));
                        }
                    }
                    else if (stored < modified)
                        item.Update(id, modified, item.Convertor.Convert(vp));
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
        }
    }
}
