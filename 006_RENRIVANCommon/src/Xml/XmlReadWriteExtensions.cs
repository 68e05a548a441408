/*
 * Extension methods that write typed values as XML attribute text through XmlWriter and read them
 * back from XmlNode attributes. Each Get method returns null when the attribute is missing or its
 * text doesn't parse, and each OrDefault wrapper turns that null into a fallback value, so callers
 * of those wrappers can't tell a missing attribute from a malformed one. Doubles use the invariant
 * culture in both directions, dates use it with an optional shared format, and the other types use
 * their default ToString and TryParse. SelectNode moves a node reference to a named node.
 */
using System;
using System.Globalization;
using System.Xml;

namespace RENRIVAN.Common.Xml
{
	/// <summary>
	/// From http://stackoverflow.com/questions/667495/is-there-an-xmlwriter-in-linq-to-xml
	/// Some Extensions we commonly use to read and write XML values
	/// </summary>
	public static class XmlReadWriteExtensions
	{
		#region WriteAttribute

		public static void WriteAttribute(this XmlWriter writer, string attribute, string value)
		{
			writer.WriteAttributeString(attribute, value);
		}

		public static void WriteAttribute(this XmlWriter writer, string attribute, int value)
		{
			writer.WriteAttributeString(attribute, value.ToString());
		}

		public static void WriteAttribute(this XmlWriter writer, string attribute, bool value)
		{
			writer.WriteAttributeString(attribute, value.ToString());
		}

		public static void WriteAttribute(this XmlWriter writer, string attribute, double value)
		{
			// Invariant formatting keeps "." as the decimal point, e.g. 0.25 is written "0.25" on
			// any locale, matching GetAttributeDouble.
			writer.WriteAttributeString(attribute, value.ToString(CultureInfo.InvariantCulture));
		}

		public static void WriteAttribute(this XmlWriter writer, string attribute, Guid value)
		{
			writer.WriteAttributeString(attribute, value.ToString());
		}

		public static void WriteAttribute(this XmlWriter writer, string attribute, TimeSpan value)
		{
			writer.WriteAttributeString(attribute, value.ToString());
		}

		/// <summary>
		/// Passing the same format here and to GetAttributeDateTime makes the reader parse exactly;
		/// without one, the invariant general pattern is written and read back, which carries the
		/// time only to whole seconds.
		/// </summary>
		public static void WriteAttribute(this XmlWriter writer, string attribute, DateTime value, string format = null)
		{
			if (!string.IsNullOrWhiteSpace(format))
				writer.WriteAttributeString(attribute, value.ToString(format, CultureInfo.InvariantCulture));
			else
				writer.WriteAttributeString(attribute, value.ToString(CultureInfo.InvariantCulture));
		}

		public static void WriteAttribute(this XmlWriter writer, string attribute, Enum value)
		{
			writer.WriteAttributeString(attribute, value.ToString());
		}

		#endregion

		#region GetAttribute

		/// <summary>
		/// Requires a node with an attribute collection, such as an element. Gives null when the
		/// attribute is absent and "" when it is present but empty.
		/// </summary>
		public static string GetAttributeString(this XmlNode node, string attribute)
		{
			return node.Attributes.GetNamedItem(attribute)?.Value;
		}

		public static bool? GetAttributeBool(this XmlNode node, string attribute)
		{
			var attrValue = node.Attributes.GetNamedItem(attribute)?.Value;

			if (attrValue == null)
				return null;

			// bool.ToString writes "True" or "False" and TryParse ignores case, so written values
			// read back; other text, such as "1", gives null.
			if (bool.TryParse(attrValue, out bool result))
				return result;

			return null;
		}

		public static bool GetAttributeBoolOrDefault(this XmlNode node, string attribute)
		{
			return node.GetAttributeBool(attribute) ?? false;
		}

		public static int? GetAttributeInt(this XmlNode node, string attribute)
		{
			var attrValue = node.Attributes.GetNamedItem(attribute)?.Value;

			if (attrValue == null)
				return null;

			// Parses with the current culture, as int.ToString in WriteAttribute formats with it.
			if (int.TryParse(attrValue, out int result))
				return result;

			return null;
		}

		public static int GetAttributeIntOrDefault(this XmlNode node, string attribute)
		{
			return node.GetAttributeInt(attribute) ?? 0;
		}

		public static double? GetAttributeDouble(this XmlNode node, string attribute)
		{
			var attrValue = node.Attributes.GetNamedItem(attribute)?.Value;

			if (attrValue == null)
				return null;

			// A comma decimal such as "1,5" doesn't parse here and yields null.
			if (double.TryParse(attrValue, NumberStyles.Float, CultureInfo.InvariantCulture, out double result))
				return result;

			return null;
		}

		public static double GetAttributeDoubleOrDefault(this XmlNode node, string attribute)
		{
			return node.GetAttributeDouble(attribute) ?? 0.0;
		}

		public static Guid? GetAttributeGuid(this XmlNode node, string attribute)
		{
			var attrValue = node.Attributes.GetNamedItem(attribute)?.Value;

			if (attrValue == null)
				return null;

			if (Guid.TryParse(attrValue, out Guid result))
				return result;

			return null;
		}

		public static Guid GetAttributeGuidOrDefault(this XmlNode node, string attribute)
		{
			return node.GetAttributeGuid(attribute) ?? Guid.Empty;
		}

		public static TimeSpan? GetAttributeTimeSpan(this XmlNode node, string attribute)
		{
			var attrValue = node.Attributes.GetNamedItem(attribute)?.Value;

			if (attrValue == null)
				return null;

			if (TimeSpan.TryParse(attrValue, out TimeSpan result))
				return result;

			return null;
		}

		public static TimeSpan GetAttributeTimeSpanOrDefault(this XmlNode node, string attribute)
		{
			return node.GetAttributeTimeSpan(attribute) ?? TimeSpan.Zero;
		}

		public static DateTime? GetAttributeDateTime(this XmlNode node, string attribute, string format = null)
		{
			var attrValue = node.Attributes.GetNamedItem(attribute)?.Value;

			if (attrValue == null)
				return null;

			if (!string.IsNullOrWhiteSpace(format))
			{
				if (DateTime.TryParseExact(attrValue, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime result))
					return result;
			}
			else
			{
				if (DateTime.TryParse(attrValue, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime result))
					return result;
			}

			return null;
		}

		public static DateTime GetAttributeDateTimeOrDefault(this XmlNode node, string attribute, string format = null)
		{
			// DateTime.MinValue stands for a missing or unparseable attribute.
			return node.GetAttributeDateTime(attribute, format) ?? DateTime.MinValue;
		}

		public static T? GetAttributeEnum<T>(this XmlNode node, string attribute) where T : struct
		{
			var attrValue = node.Attributes.GetNamedItem(attribute)?.Value;

			if (attrValue == null)
				return null;

			// Names match case-sensitively; a numeric string also parses, even one that is not a
			// defined member.
			if (Enum.TryParse(attrValue, out T result))
				return result;

			return null;
		}

		public static T GetAttributeEnumOrDefault<T>(this XmlNode node, string attribute) where T : struct
		{
			// default(T) is the enum's zero value, whether or not a member has that value.
			return node.GetAttributeEnum<T>(attribute) ?? default(T);
		}
		#endregion

		#region Node and attribute exists and select

		/// <summary>
		/// True if the node has the specified attribute.
		/// </summary>
		/// <param name="node"></param>
		/// <param name="attribute"></param>
		/// <returns></returns>
		public static bool HasAttribute(this XmlNode node, string attribute)
		{
			return node.Attributes.GetNamedItem(attribute) != null;
		}

		/// <summary>
		/// True if this node has the specified name.
		/// Otherwise node is set to the first matching child, and false is returned if there is none.
		/// </summary>
		/// <param name="node"></param>
		/// <param name="name"></param>
		/// <returns></returns>
		public static bool SelectNode(ref XmlNode node, string name)
		{
			if (node == null)
				return false;

			if (node.Name != name)
			{
				// name is evaluated as XPath relative to node, so a plain name selects the first
				// child element of that name. The assignment runs before the test, so a failed
				// lookup leaves the caller's reference null: a <Root> node searched for "Item"
				// becomes its first <Item> child, or null with false.
				if ((node = node.SelectSingleNode(name)) == null)
				{
					return false;
				}
			}

			return true;
		}
		#endregion

	}
}
