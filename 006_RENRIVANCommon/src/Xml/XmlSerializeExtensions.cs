using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace RENRIVAN.Common.Xml
{
	/// <summary>
	/// Extension functions for serializing classes to Xml and deserializing from Xml nodes
	/// </summary>
	public static class XmlSerializeExtensions
	{
		/// <summary>
		/// Write out class members to xml.  
		/// </summary>
		/// <remarks>If you have XmlIgnore attributes, this won't write these members out.  
		/// Usually we only place ignore attributes on private/ fields so we don't need to  ignore them here anyway.</remarks>
		/// <typeparam name="T"></typeparam>
		/// <param name="obj"></param>
		/// <param name="xml"></param>
		public static void SerializeToXML<T>(this T obj, XmlWriter xml) where T : class
		{
			var serializer = new XmlSerializer(typeof(T));
			var ns = new XmlSerializerNamespaces();
			// The empty prefix-to-namespace pair stops the serializer from adding its default xsi
			// and xsd namespace declarations.
			ns.Add("", "");

			serializer.Serialize(xml, obj, ns);
		}

		/// <summary>
		/// Create a new class member from Xml.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="xml"></param>
		/// <returns></returns>
		public static T DeserializeFromXML<T>(XmlNode xml) where T : class
		{
			var serializer = new XmlSerializer(typeof(T));

			// InnerXml is used, so the node passed in must be the parent of the serialized
			// element, not that element itself.
			using (var text = new StringReader(xml.InnerXml))
			{
				// With the as cast, a result that is not of type T comes back as null instead of
				// throwing.
				var result = serializer.Deserialize(text) as T;
				return result;
			}
		}
	}
}
