/*
 * Builds the object for a custom configuration section by wrapping its XML node in an
 * ItemsInformation, and throws a configuration error when the node is null.
 */
using System;
using System.Configuration;
using System.Xml;
using SCHEMA.ST4.Index;
using SCHEMA.ST4.Index.Messages;

namespace SCHEMA.ST4.Index.Core
{
	public class ItemsSectionHandler:IConfigurationSectionHandler
	{
		#region constructors
		public ItemsSectionHandler()
		{
		}
		public object Create(object parent, object configContext, XmlNode section)
		{
			if(section==null)
				throw new SCHEMA.ST4.Index.Messages.ConfigurationException("IS0001");
			return new ItemsInformation(section);
		}
		#endregion 
	}
}
