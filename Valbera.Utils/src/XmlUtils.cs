/*
 * Helpers for working with XML through LINQ to XML and XmlSerializer. ToXmlSafe replaces
 * characters that XML cannot hold with escape text. The XElement extensions walk dot-separated
 * paths, create missing children, or read child and attribute values as typed results. Reads that
 * may fail either fall back to a default or throw ArgumentException. The serialize and deserialize
 * pair converts objects to and from XML strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Valbera.Utils;

public static class XmlUtils
{
    public static string ToXmlSafe(string s)
    {
        if (string.IsNullOrEmpty(s)) return s;

        StringBuilder sb = null;

        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (XmlConvert.IsXmlChar(c))
            {
                // The builder is still null while the text is clean, so clean prefixes cost
                // nothing.
                sb?.Append(c);
                continue;
            }

            // lone high surrogate can still be half of a valid pair
            if (i + 1 < s.Length && XmlConvert.IsXmlSurrogatePair(s[i + 1], c))
            {
                // Append both halves and skip the low one so it is not checked again on its own.
                sb?.Append(c).Append(s[i + 1]);
                i++;
                continue;
            }

            // lazily create the builder only when dirty chars show up
            sb ??= new StringBuilder(s, 0, i, s.Length + 16);
            // escape the offending unit as \uXXXX
            sb.Append(@"\u").Append(((int)c).ToString("X4"));
        }

        return sb?.ToString() ?? s;
    }

    /// <summary>
    /// Removes every existing child with the same name, then appends the new child at the end, so
    /// the replacement does not keep the old position.
    /// </summary>
    public static void ReplaceOrAdd(this XElement xRoot, XElement xChild)
    {
        xRoot.Elements().Where(e => e.Name == xChild.Name).Remove();
        xRoot.Add(xChild);
    }

    /// <summary>
    /// Descends one level per path segment, creating and attaching any missing child, and returns
    /// the deepest element. Names carry no namespace, and an empty path returns xRoot itself.
    /// </summary>
    public static XElement GetOrBuildChildNodes(XElement xRoot, string[] path)
    {
        foreach (string el in path)
        {
            var xChild = xRoot.Element(el);
            if (xChild == null)
            {
                xChild = new XElement(el);
                xRoot.Add(xChild);
            }

            xRoot = xChild;
        }

        return xRoot;
    }

    /// <summary>
    /// Splits the path on '.', so "a.b.c" finds the first c under the first b under the first a. It
    /// returns null as soon as any step is missing.
    /// </summary>
    public static XElement GetElement(this XElement xRoot, string path, XNamespace ns = null)
    {
        var pathElements = path.Split('.');
        var count = pathElements.Length;
        for (var index = 0; index < count; index++)
        {
            if (xRoot == null) break;

            if (index == count - 1) return xRoot.Element(ns != null ? ns + pathElements[index] : pathElements[index]);
            xRoot = xRoot.Element(ns != null ? ns + pathElements[index] : pathElements[index]);
        }

        return null;
    }

    /// <summary>
    /// Like GetElement, but the last segment returns every match rather than the first. A last
    /// segment of "*" returns all children and ignores ns. A missing intermediate step gives an
    /// empty list rather than null.
    /// </summary>
    public static IEnumerable<XElement> GetElements(this XElement xRoot, string path, XNamespace ns = null)
    {
        var pathElements = path.Split('.');
        var count = pathElements.Length;
        for (var index = 0; index < count; index++)
        {
            if (xRoot == null) break;


            if (index == count - 1)
            {
                if (!pathElements[index].Equals("*"))
                    return xRoot.Elements(ns != null ? ns + pathElements[index] : pathElements[index]);
                else
                    return xRoot.Elements();
            }

            xRoot = xRoot.Element(ns != null ? ns + pathElements[index] : pathElements[index]);
        }

        return new List<XElement>();
    }

    public static XElement ElementOrThrow(this XElement xRoot, string path)
    {
        // Uses no namespace and takes the first element that matches the full path.
        return xRoot.GetElements(path).FirstOrDefault() ?? throw new ArgumentException($"Can't find element '{path}' in '{xRoot.Name}'");
    }

    public static string SerializeToString<T>(this T toSerialize)
    {
        // Uses the runtime type rather than T, so a derived object is written with its own
        // members, and toSerialize must not be null.
        var xmlSerializer = new XmlSerializer(toSerialize.GetType());
        var textWriter = new StringWriter();
        xmlSerializer.Serialize(textWriter, toSerialize);
        return textWriter.ToString();
    }

    public static T DeserializeFromString<T>(string objectData)
    {
        return (T)DeserializeFromString(objectData, typeof(T));
    }

    /// <summary>
    /// Deserializes an XML string to an object of the given type.
    /// </summary>
    public static object DeserializeFromString(string objectData, Type type)
    {
        var serializer = new XmlSerializer(type);
        object result;
        using (TextReader reader = new StringReader(objectData)) result = serializer.Deserialize(reader);

        return result;
    }

    /// <summary>
    /// A missing element, an empty value, or the literal text "null" after transformation all give
    /// defaultValue. Nullable targets such as int? are converted through their underlying type. No
    /// culture is passed, so the current culture applies, unlike AttributeValueOrDefault.
    /// </summary>
    public static T ChildValueOrDefault<T>(this XElement xParent, string elementName, T defaultValue, Func<string, string> templateTransform = null)
    {
        templateTransform ??= s => s;

        XElement el = xParent.Element(elementName);
        if (el == null) return defaultValue;
        //return value from element
        var stringVal = templateTransform(el.Value);
        if (string.IsNullOrEmpty(stringVal) || stringVal == "null") return defaultValue;
        return (T)Convert.ChangeType(stringVal, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
    }

    /// <summary>
    /// With checkElement, a non-empty child named "Parent.attr", or failing that "attr", takes
    /// priority over the attribute itself.
    /// </summary>
    public static T AttributeValueOrDefault<T>(this XElement xElement, string attributeName, T defaultValue = default, Func<string, string> templateTransform = null, bool checkElement = false)
    {
        templateTransform ??= s => s;

        string stringVal = null;
        if (checkElement)
        {
            var xElementValueElement = xElement.Element(xElement.Name + "." + attributeName) ?? xElement.Element(attributeName);
            if (!string.IsNullOrEmpty(xElementValueElement?.Value))
                stringVal = xElementValueElement.Value;
        }

        if (stringVal == null)
        {
            XAttribute xAttribute = xElement.Attribute(attributeName);
            if (xAttribute == null) return defaultValue;
            stringVal = xAttribute.Value;
        }

        //return value from element or attribute (dependent on order of checks)

        stringVal = templateTransform(stringVal);
        if (string.IsNullOrEmpty(stringVal) || stringVal == "null") return defaultValue;
        // Invariant culture keeps "1.5" parsing the same on every machine.
        return (T)Convert.ChangeType(stringVal, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Only the "Parent.attr" child form is checked here, not the bare name. Empty values count as
    /// missing.
    /// </summary>
    public static T AttributeValueOrThrow<T>(this XElement xElement, string attributeName, bool checkElement = false)
    {
        string stringVal = null;
        if (checkElement)
        {
            var element = xElement.Element(xElement.Name + "." + attributeName);
            if (!string.IsNullOrEmpty(element?.Value))
                stringVal = element.Value;
        }

        if (stringVal == null)
        {
            XAttribute xAttribute = xElement.Attribute(attributeName);
            if (!string.IsNullOrEmpty(xAttribute?.Value))
                stringVal = xAttribute.Value;
        }

        //return value from element or attribute (dependent on order of checks)
        if (stringVal == null) throw new ArgumentException($"Missing attribute '{attributeName}' for {xElement.Name}.");
        var result = (T)Convert.ChangeType(stringVal, typeof(T));
        // A value equal to default(T) is also rejected, so for int the text "0" throws, and for
        // bool "false" throws.
        if (result != null && !result.Equals(default(T)))
            return result;
        throw new ArgumentException($"Missing attribute '{attributeName}' for {xElement.Name}.");
    }
}
