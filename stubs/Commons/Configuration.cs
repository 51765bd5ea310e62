// Stand-in for the configuration reader of the SCHEMA.Commons assembly: reads an assembly's
// .config file and fills attributed fields from XPath expressions.
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;

namespace SCHEMA.Commons.Configuration
{
	/// <summary>
	/// Marks a field that ConfigurationAttributeReader fills from the value its XPath selects.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public class ConfigurationAttribute : Attribute
	{
		public string XPath;
		public Type ExceptionType;
		public string ExceptionKey;
		public bool Required;
	}

	/// <summary>
	/// Fills the [Configuration] fields of an object from an XML node.
	/// </summary>
	public static class ConfigurationAttributeReader
	{
		public static void Configurate(object target, XmlNode node)
		{
			for (Type type = target.GetType(); type != null; type = type.BaseType)
			{
				foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					ConfigurationAttribute attribute = (ConfigurationAttribute)Attribute.GetCustomAttribute(field, typeof(ConfigurationAttribute));
					if (attribute == null) continue;
					XmlNode selected = node == null ? null : node.SelectSingleNode(attribute.XPath);
					if (selected == null)
					{
						if (attribute.Required)
						{
							if (attribute.ExceptionType != null)
								throw (Exception)Activator.CreateInstance(attribute.ExceptionType, attribute.ExceptionKey, new object[] { attribute.XPath });
							throw new ConfigurationErrorsException("Missing required configuration value " + attribute.XPath);
						}
						continue;
					}
					field.SetValue(target, convert(selected.Value ?? selected.InnerText, field.FieldType));
				}
			}
		}

		private static object convert(string text, Type type)
		{
			if (type == typeof(string)) return text;
			if (type == typeof(bool)) return bool.Parse(text);
			if (type == typeof(TimeSpan)) return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
			return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
		}
	}

	/// <summary>
	/// Reads a section of an assembly's own .config file through the handler that its
	/// configSections name.
	/// </summary>
	public static class ConfigReader
	{
		public static object GetConfig(Assembly assembly, string path)
		{
			string file = new Uri(assembly.CodeBase).LocalPath + ".config";
			XmlDocument document = new XmlDocument();
			document.Load(file);
			string[] parts = path.Split('/');
			string declaration = "/configuration/configSections";
			for (int i = 0; i < parts.Length - 1; i++) declaration += "/sectionGroup[@name='" + parts[i] + "']";
			XmlElement section = (XmlElement)document.SelectSingleNode(declaration + "/section[@name='" + parts[parts.Length - 1] + "']");
			if (section == null) throw new ConfigurationErrorsException("No section " + path + " declared in " + file);
			IConfigurationSectionHandler handler = (IConfigurationSectionHandler)Activator.CreateInstance(Type.GetType(section.GetAttribute("type"), true));
			return handler.Create(null, null, document.SelectSingleNode("/configuration/" + path));
		}
	}
}
