/*
 * Helpers that serialize an object to JSON with default Json.NET settings and turn an XML element
 * into unformatted UTF-8 bytes and back.
 */
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared;

public static class ObjectExtensions
{
    public static string ToJson(this object value) => JsonConvert.SerializeObject(value);

    public static byte[] ToByteArray(this XElement element) => Encoding.UTF8.GetBytes(element.ToString(SaveOptions.DisableFormatting));

    public static XElement ToXElement(this byte[] bytes) => XElement.Parse(Encoding.UTF8.GetString(bytes));
}
