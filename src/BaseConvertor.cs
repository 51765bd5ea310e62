/*
 * Decides whether a data value belongs to a converter by walking its primitives. History,
 * dictionary and selection primitives are opened up into their nested data values, and every other
 * primitive goes to the abstract per-primitive check. The answer is true if any leaf matches.
 * Derived classes supply the conversion, the leaf checks and the database type and size.
 */
using System;
using SCHEMA.ST4.Core;
using SCHEMA.ST4.Core.Data;

namespace SCHEMA.ST4.Index.Core
{
	public abstract class BaseConvertor:ITypeConvert
	{
		#region methods
		public abstract object Convert(ValuePrimitive primitive);
		public bool BelongToThisConvertor(DataValue dataValue)
		{
			bool ret = false;
			foreach (ValuePrimitive primitive in dataValue.ValuePrimitives)
			{
				// With |= every primitive is still visited, and once the result is true it stays
				// true.
				ret |= recurs(primitive);
			}

			return ret;
		}

		public bool recurs(ValuePrimitive valuePrimitive)
		{
			bool ret = false;
			DataValue dataValue;
			if(valuePrimitive is HistoryValuePrimitive)
			{
				// Only the latest value of a history primitive is checked, and a null value or
				// primitive list adds nothing.
				dataValue	=	((HistoryValuePrimitive)valuePrimitive).LatestValue;
				
				if(dataValue!=null && dataValue.ValuePrimitives!=null)
				{
					foreach(ValuePrimitive primitive in dataValue.ValuePrimitives) 
					{
						if (primitive != null)
						{
							ret |= recurs(primitive);
						
						}
					}

				}
			}
			else if(valuePrimitive is DictionaryValuePrimitive)
			{
				foreach(DataValue value in ((DictionaryValuePrimitive)valuePrimitive).Values)
				{
					dataValue=value;
					if(dataValue!=null)
						foreach(ValuePrimitive primitive in dataValue.ValuePrimitives) 
						{
							ret |=  recurs(primitive);
						}

				}

			}
			else if (valuePrimitive is SelectionValuePrimitive)
			{
				foreach(DataValue value in ((SelectionValuePrimitive)valuePrimitive).SelectedItems)
				{
					dataValue=value;
					if(dataValue!=null)
						foreach(ValuePrimitive primitive in dataValue.ValuePrimitives)
						{
							ret |=  (recurs(primitive));
						}

				}

			}
			else
				ret |=  (BelongToThisConvertor(valuePrimitive));
			return ret;
		}

		public abstract bool BelongToThisConvertor(SCHEMA.ST4.Core.ValuePrimitive primitive);
		public abstract bool BelongToThisConvertor(SCHEMA.ST4.Core.Id id);


		#endregion

		#region properties
		public abstract int DBType{get;}
		public abstract int DBSize{get;}

		#endregion
	}
}
